/*
 * Exercises touchdown mode, in which a ball hovers at a home point, is taken by touching it, rides
 * above its carrier and scores in the enemy goal. Each test starts the mode with a shared home
 * point, two goal boxes and optional zones. It then moves players by input or by setting Position
 * directly, and steps ticks while checking the carrier, ball position, score and deaths.
 */
using System.Numerics;
using static GameSim.Tests.Sim;

namespace GameSim.Tests;

public class TouchdownTests
{
    /// <summary>
    /// Resets are compared to this point exactly, so it must match what StartTouchdown is given.
    /// </summary>
    internal static readonly Vector3 Home = new(0f, Fumbi.HoverHeight, 0f);
    /// <summary>
    /// Keyed by owner: box 1 spans x -12..-10 and box 2 spans x 10..12, each 2.4 high and z -4..4.
    /// Player 1 scores in box 2 and scores nothing in box 1.
    /// </summary>
    internal static readonly Dictionary<int, Aabb> Goals = new()
    {
        [1] = new Aabb(new Vector3(-12f, 0f, -4f), new Vector3(-10f, 2.4f, 4f)),
        [2] = new Aabb(new Vector3(10f, 0f, -4f), new Vector3(12f, 2.4f, 4f)),
    };

    [Fact]
    public void WalkingToTheBall_PicksItUp_CarriesIt_AndScoresOnTheEnemyGoal()
    {
        var world = World(new Vector3(0f, 0f, -4f), new Vector3(0f, 0f, -20f));
        world.StartTouchdown(Home, Goals);
        var td = world.Touchdown!;
        var runner = world.Players[1];

        // The runner starts at z=-4 and walks +Z toward the ball at the origin, with up to 120
        // ticks to pick it up.
        Assert.True(world.RunUntil(() => td.CarrierId == 1, 120, (1, Input(moveZ: 1f))));
        world.Run(1, (1, Input(moveX: 1f)));
        // One tick later the ball rides CarryHeight above the runner's position.
        Near(runner.Position + new Vector3(0f, Fumbi.CarryHeight, 0f), td.FumbiPos);

        // Running +X reaches box 2 at x≥10. The score clears the carrier and puts the ball back
        // home.
        Assert.True(world.RunUntil(() => td.Score[1] == 1, 300, (1, Input(moveX: 1f))));
        Assert.Equal(-1, td.CarrierId);
        Assert.Equal(Home, td.FumbiPos);
    }

    [Fact]
    public void CarrierDeath_DropsTheBallWhereTheyWere_FreeAfterDropResetTicks_AndFallingOutResetsIt()
    {
        var world = World(Vector3.Zero, new Vector3(0f, 0f, -20f));
        world.StartTouchdown(Home, Goals);
        var td = world.Touchdown!;
        var carrier = world.Players[1];
        var other = world.Players[2];
        // The spawn is moved to z=20, so respawning takes the carrier well away from the drop
        // spot.
        carrier.SpawnPosition = new Vector3(0f, 0f, 20f);

        world.Run(30, (1, Input(moveX: 1f)));
        Assert.Equal(1, td.CarrierId);
        var dropAt = carrier.Position;
        // Respawn is called between ticks. On the next tick the ball is dropped at the carrier's
        // last X and Z, at hover height.
        Combat.Respawn(carrier);
        world.Run(1);
        Assert.Equal(-1, td.CarrierId);
        Near(new Vector3(dropAt.X, Fumbi.HoverHeight, dropAt.Z), td.FumbiPos);

        // Player 2 waits 1 unit from the ball. Counting the dropping tick, the ball stays free for
        // DropResetTicks ticks, and player 2 takes it on the next one.
        other.Position = dropAt + new Vector3(0f, 0f, 1f);
        world.Run(Fumbi.DropResetTicks - 1);
        Assert.Equal(-1, td.CarrierId);
        world.Run(1);
        Assert.Equal(2, td.CarrierId);

        // The ground is lowered so a carrier can sit below KillY. Placing them at y=-7 kills them
        // on the next tick, and the ball goes home rather than dropping.
        world.GroundY = -60f;
        world.KillY = -6f;
        other.Position = new Vector3(5f, -7f, 0f);
        world.Run(1);
        Assert.Equal(-1, td.CarrierId);
        Assert.Equal(Home, td.FumbiPos);
    }

    [Fact]
    public void OwnGoalScoresNothing_OwnZoneResetsACarriedBall_AndAnEnemyZoneRespawns()
    {
        var world = World(Vector3.Zero);
        var ownZone = new Aabb(new Vector3(-2f, 0f, 8f), new Vector3(2f, 3f, 10f));
        var enemyZone = new Aabb(new Vector3(-2f, 0f, -10f), new Vector3(2f, 3f, -8f));
        // Each zone is paired with an owner: zone 1 spans z 8..10 and zone 2 spans z -10..-8.
        world.StartTouchdown(Home, Goals, [(1, ownZone), (2, enemyZone)]);
        var td = world.Touchdown!;
        var p = world.Players[1];
        world.Run(1);
        Assert.Equal(1, td.CarrierId);

        // x=-11 lies inside player 1's own goal, so the carrier keeps the ball and the score stays
        // 0.
        p.Position = new Vector3(-11f, 0f, 0f);
        world.Run(1);
        Assert.Equal(1, td.CarrierId);
        Assert.Equal(0, td.Score[1]);

        // The own zone sends the ball home without killing the carrier. The enemy zone then kills
        // them.
        p.Position = new Vector3(0f, 0f, 9f);
        world.Run(1);
        Assert.Equal(-1, td.CarrierId);
        Assert.Equal(Home, td.FumbiPos);
        Assert.Equal(0, p.Deaths);

        p.Position = new Vector3(0f, 0f, -9f);
        world.Run(1);
        Assert.Equal(1, p.Deaths);
    }

    [Fact]
    public void TheCarrier_UsesNoSkill_AndStartsNoAttack()
    {
        var world = World(Vector3.Zero);
        world.StartTouchdown(Home, Goals);
        var p = world.Players[1];
        p.EquippedSkill = SkillType.Invisible;
        // Standing at the origin, the player picks up the ball on this tick. Skill and Attack on
        // the next tick do nothing.
        world.Run(1);

        world.Run(1, (1, Input(Buttons.Skill | Buttons.Attack, Buttons.Skill | Buttons.Attack)));

        Assert.Equal(1, world.Touchdown!.CarrierId);
        Assert.False(p.SkillActive);
        Assert.Equal(AttackPhase.None, p.AttackPhase);
    }
}
