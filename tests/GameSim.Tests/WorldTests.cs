/*
 * Checks world stepping: every player advances each tick whether or not it has input, removed
 * players leave Players, and falling below KillY respawns a player.
 */
using System.Numerics;
using static GameSim.Tests.Sim;

namespace GameSim.Tests;

public class WorldTests
{
    [Fact]
    public void Step_TicksEveryPlayer_WithOrWithoutInput_AndRemovedPlayersLeave()
    {
        // Player 2 starts 5 above the ground and gets no input. It is lower after 2 ticks and
        // grounded at exactly y=0 after 62.
        var world = World(Vector3.Zero, new Vector3(3f, 5f, 0f));
        var runner = world.Players[1];
        var dropped = world.Players[2];

        world.Run(2, (1, Input(moveX: 1f)));
        Assert.Equal(2, world.Tick);
        Assert.True(runner.Velocity.X > 0f);
        Assert.True(dropped.Position.Y < 5f);

        world.Run(60);
        Assert.Equal(MovementState.Grounded, dropped.State);
        Assert.Equal(0f, dropped.Position.Y);

        world.RemovePlayer(2);
        world.Run(1);
        Assert.Equal(new[] { 1 }, world.Players.Keys);
    }

    [Fact]
    public void FallingBelowKillY_RespawnsAtSpawnWithFullHp()
    {
        var spawn = new Vector3(1f, 0f, 1f);
        var world = World(spawn);
        world.GroundY = -60f;
        world.KillY = -6f;
        var p = world.Players[1];
        // At TickRate 60, one tick moves the player roughly 10/60 ≈ 0.17 down, to about -6.12.
        // That is past KillY=-6, and the lowered GroundY does not stop the fall.
        p.Position = new Vector3(4f, -5.95f, 0f);
        p.Velocity = new Vector3(0f, -10f, 0f);
        p.Hp = 40f;

        world.Run(1);

        // The respawn restores the spawn point and full HP, and counts one death.
        Assert.Equal(spawn, p.Position);
        Assert.Equal(SimConfig.MaxHp, p.Hp);
        Assert.Equal(1, p.Deaths);
    }
}
