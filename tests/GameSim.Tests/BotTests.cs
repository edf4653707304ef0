/*
 * Drives SimpleBot as player 1 against player 2. Checks that it closes in and attacks, and that in
 * a touchdown match it takes the loose ball and scores, with or without an invisible target.
 */
using System.Numerics;
using static GameSim.Tests.Sim;

namespace GameSim.Tests;

public class BotTests
{
    /// <summary>Player 1 is the bot, against player 2; runs until `done` holds or `ticks` pass.</summary>
    static bool RunBot(SimWorld world, int ticks, Func<bool>? done = null, InputCommand targetInput = default)
    {
        // done is checked before every step, so a condition that is already true stops the run at
        // once; without done, all ticks run and the result is true.
        for (int t = 0; t < ticks && done?.Invoke() != true; t++)
            world.Step(new Dictionary<int, InputCommand> { [1] = SimpleBot.Think(world, world.Players[1], world.Players[2]), [2] = targetInput });
        return done?.Invoke() ?? true;
    }

    [Fact]
    public void Bot_ClosesIn_AndItsAttacksTakeHp()
    {
        var world = World(new Vector3(-4f, 0f, 0f), new Vector3(4f, 0f, 0f));

        RunBot(world, 600);

        Assert.True(Vector3.Distance(world.Players[1].Position, world.Players[2].Position) < SimpleBot.AttackRange + 1f);
        Assert.True(world.Players[2].Hp < SimConfig.MaxHp || world.Players[2].Deaths > 0);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Bot_RacesForTheLooseBall_AndCarriesItToTheEnemyGoal(bool targetInvisible)
    {
        var world = World(new Vector3(0f, 0f, -6f), new Vector3(0f, 0f, -30f));
        world.StartTouchdown(TouchdownTests.Home, TouchdownTests.Goals);
        var td = world.Touchdown!;
        world.Players[2].EquippedSkill = SkillType.Invisible;
        // In the true case the target presses and holds Skill on every tick with Invisible
        // equipped, which keeps it invisible.
        var target = targetInvisible ? Input(Buttons.Skill, Buttons.Skill) : default;

        Assert.True(RunBot(world, 120, () => td.CarrierId == 1, target));
        Assert.Equal(targetInvisible, world.Players[2].SkillActive);
        Assert.True(RunBot(world, 300, () => td.Score[1] == 1, target));
    }
}
