/*
 * Checks that SimConfig.Export returns its tunable fields by name and that Apply writes named
 * values back. Because these static values shape every world, each test restores the exported set
 * in a finally block.
 */
using System.Numerics;
using static GameSim.Tests.Sim;

namespace GameSim.Tests;

[CollectionDefinition(nameof(TuningTests), DisableParallelization = true)]
public class TuningCollection;

/// <summary>SimConfig is static: these tests put its values back and run alone.</summary>
[Collection(nameof(TuningTests))]
public class TuningTests
{
    /// <summary>
    /// Returns the X reached after 60 ticks of moving +X from the origin.
    /// </summary>
    static float RunOneSecond()
    {
        var world = World(Vector3.Zero);
        world.Run(60, (1, Input(moveX: 1f)));
        return world.Players[1].Position.X;
    }

    [Fact]
    public void Export_ListsTheTunables_AndApplyChangesWhatATickDoes()
    {
        var values = SimConfig.Export();
        Assert.Equal(SimConfig.RunSpeed, values["RunSpeed"]);
        Assert.Equal(SimConfig.InputBufferTicks, values["InputBufferTicks"]);
        Assert.False(values.ContainsKey("TickRate"));
        float before = RunOneSecond();
        try
        {
            SimConfig.Apply(new Dictionary<string, float> { ["RunSpeed"] = SimConfig.RunSpeed * 2f });
            // With RunSpeed doubled, the same 60 ticks must carry the runner more than 1.8 times
            // as far.
            Assert.True(RunOneSecond() > before * 1.8f);
        }
        finally { SimConfig.Apply(values); }
    }

    [Fact]
    public void Apply_SkipsUnknownNamesAndConsts_AndSetsIntFields()
    {
        var values = SimConfig.Export();
        try
        {
            // TickRate is left at 60, the unknown name is ignored, and 9f lands in the int field
            // as 9.
            SimConfig.Apply(new Dictionary<string, float> { ["TickRate"] = 30f, ["NoSuchValue"] = 1f, ["InputBufferTicks"] = 9f });
            Assert.Equal(60, SimConfig.TickRate);
            Assert.Equal(9, SimConfig.InputBufferTicks);
        }
        finally { SimConfig.Apply(values); }
    }
}
