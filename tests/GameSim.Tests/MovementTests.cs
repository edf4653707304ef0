/*
 * Checks player movement against the SimConfig tuning. This covers run speed, jumping and landing,
 * dodge cost and speed, the SP needed to start sprinting and its drain, and a wall stick leading
 * into a wall jump.
 */
using System.Numerics;
using static GameSim.Tests.Sim;

namespace GameSim.Tests;

public class MovementTests
{
    [Fact]
    public void Running_Jumping_AndDodging_FollowTheTuning()
    {
        var world = World(Vector3.Zero);
        var p = world.Players[1];

        world.Run(30, (1, Input(moveX: 1f)));
        Assert.Equal(SimConfig.RunSpeed, new Vector3(p.Velocity.X, 0f, p.Velocity.Z).Length(), 3);

        world.Run(1, (1, Input(Buttons.Jump)));
        world.Run(1);
        Assert.Equal(MovementState.Airborne, p.State);
        Assert.True(p.Position.Y > 0f);
        Assert.True(world.RunUntil(() => p.State == MovementState.Grounded, 90));
        // Landing puts the player back at exactly height 0.
        Assert.Equal(0f, p.Position.Y);

        world.Run(1, (1, new InputCommand { Pressed = Buttons.Dodge, DodgeDirZ = 1f }));
        Assert.Equal(MovementState.Dodging, p.State);
        Assert.Equal(SimConfig.MaxSp - SimConfig.DodgeCost, p.Sp);
        world.Run(1);
        Assert.Equal(SimConfig.DodgeSpeed, p.Velocity.Z);
    }

    [Theory]
    [InlineData(5f, false)]
    [InlineData(6f, true)]
    public void Sprint_NeedsMoreThanFiveSpToStart_AndDrains(float sp, bool sprints)
    {
        var world = World(Vector3.Zero);
        var p = world.Players[1];
        p.Sp = sp;

        world.Run(1, (1, Input(held: Buttons.Sprint, moveX: 1f)));

        Assert.Equal(sprints, p.SprintActive);
        // One tick is a sixtieth of a second, so a single tick of sprinting drains
        // SprintDrainPerSec/60.
        if (sprints) Assert.Equal(sp - SimConfig.SprintDrainPerSec / 60f, p.Sp, 4);
    }

    [Fact]
    public void WallJump_FromAWallTouchedAfterAJump_SticksThenLaunchesAway()
    {
        var world = World(new Vector3(0.2f, 0f, 0f));
        // A wall from x = 1 to 2 stands just right of the player at x = 0.2.
        world.Walls.Add(new Aabb(new Vector3(1f, 0f, -3f), new Vector3(2f, 5f, 3f)));
        var p = world.Players[1];

        world.Run(1, (1, Input(Buttons.Jump, moveX: 1f)));
        Assert.True(world.RunUntil(() => p.TouchingWall, 30, (1, Input(moveX: 1f))));
        // A second jump while touching the wall in the air starts WallStick with zero velocity.
        world.Run(1, (1, Input(Buttons.Jump, moveX: 1f)));
        Assert.Equal(MovementState.WallStick, p.State);
        Assert.Equal(Vector3.Zero, p.Velocity);

        // Waiting one tick past the stick duration shows the player launched away from the wall
        // and upward, with WallJumpLock set.
        world.Run((int)MathF.Ceiling(SimConfig.WallStickDuration * 60f) + 1);
        Assert.Equal(MovementState.Airborne, p.State);
        Assert.True(p.Velocity.X < 0f);
        Assert.True(p.Velocity.Y > 0f);
        Assert.True(p.WallJumpLock);
    }
}
