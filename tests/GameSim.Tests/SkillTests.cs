/*
 * Drives each equippable skill through whole simulation ticks. A helper builds a world with the
 * caster at the origin as player 1 and any extra players at the given positions, then equips the
 * skill. Each test scripts input for a number of ticks and checks SP, SkillActive, position,
 * anchor phase or spawned blocks. Expected costs, distances and HP come from the Skills, SimConfig
 * and HandGunSpec constants, so retuning those values does not break the assertions.
 */
using System.Numerics;
using static GameSim.Tests.Sim;

namespace GameSim.Tests;

public class SkillTests
{
    /// <summary>
    /// The origin is always the first position, so the caster is key 1 and the first extra position
    /// becomes player 2, as the Block and Bind tests expect.
    /// </summary>
    static (SimWorld World, PlayerState Caster) Casting(SkillType skill, params Vector3[] others)
    {
        var world = World([Vector3.Zero, .. others]);
        var caster = world.Players[1];
        caster.EquippedSkill = skill;
        return (world, caster);
    }

    [Fact]
    public void Shield_RaisesAfterItsDeployDelay_AndDrainsSp()
    {
        var (world, p) = Casting(SkillType.Shield);

        // Skill is passed in both of Input's first two button slots. The shield is still down
        // after 6 ticks and up after 26, so its deploy delay falls between those counts.
        world.Run(6, (1, Input(Buttons.Skill, Buttons.Skill)));
        Assert.False(p.SkillActive);
        world.Run(20, (1, Input(held: Buttons.Skill)));
        Assert.True(p.SkillActive);
        Assert.True(p.Sp < SimConfig.MaxSp);
    }

    [Fact]
    public void Anchoring_Rises_ThenPullsToTheWallItAimedAt()
    {
        var (world, p) = Casting(SkillType.Anchoring);
        // The box spans x 10..11, y 0..5 and z -2..2, so aiming along +X from the origin meets its
        // near face at x=10.
        world.Walls.Add(new Aabb(new Vector3(10f, 0f, -2f), new Vector3(11f, 5f, 2f)));
        var aim = Vector3.UnitX;

        world.Run(20, (1, Input(Buttons.Skill, Buttons.Skill, aim: aim)));
        // An exact match means that, after 20 ticks of rising, only the one AnchorCost has been
        // charged.
        Assert.Equal(SimConfig.MaxSp - Skills.AnchorCost, p.Sp);
        Assert.True(p.Position.Y > 1f);

        // One tick without Skill moves the anchor to phase 2. The caster then gets up to 60 ticks
        // to reach phase 0, and X > 9 puts it within a unit of the wall face.
        world.Run(1, (1, Input(aim: aim)));
        Assert.Equal(2, p.AnchorPhase);
        Assert.True(world.RunUntil(() => p.AnchorPhase == 0, 60));
        Assert.True(p.Position.X > 9f);
    }

    [Theory]
    [InlineData(SkillType.Invisible, Skills.InvisCost)]
    [InlineData(SkillType.Metallic, Skills.MetalCost)]
    public void SustainedSkills_SpendTheirCost_AndStayOnWhileHeld(SkillType skill, float cost)
    {
        var (world, p) = Casting(skill);

        world.Run(1, (1, Input(Buttons.Skill, Buttons.Skill)));
        // The cost is charged on the first tick. After 30 held ticks SP has fallen further, so
        // holding the skill drains SP on top of that cost.
        Assert.Equal(SimConfig.MaxSp - cost, p.Sp);
        world.Run(30, (1, Input(held: Buttons.Skill)));
        Assert.True(p.SkillActive);
        Assert.True(p.Sp < SimConfig.MaxSp - cost);

        // A tick with no input at all turns the skill off at once.
        world.Run(1);
        Assert.False(p.SkillActive);
    }

    [Fact]
    public void Block_PutsAWallInFrontThatStopsAShot()
    {
        var (world, caster) = Casting(SkillType.Block, new Vector3(0f, 0f, 5f));
        world.Players[2].SetLoadout(WeaponType.HandGun, WeaponType.Smg, WeaponType.Revolver);

        // One Skill press spawns exactly one block. Its Z centre sits BlockDistance from the
        // origin, to 3 decimals.
        world.Run(1, (1, Input(Buttons.Skill)));
        var block = Assert.Single(world.Blocks);
        Assert.Equal(Skills.BlockDistance, (block.Box.Min.Z + block.Box.Max.Z) / 2f, 3);

        // Player 2, at z=5, fires along -Z at the caster. The caster keeps full HP, and the block
        // loses exactly one HandGunSpec.Damage.
        world.Run(1, (2, Input(Buttons.Attack, aim: -Vector3.UnitZ)));
        Assert.Equal(SimConfig.MaxHp, caster.Hp);
        Assert.Equal(Skills.BlockHp - HandGunSpec.Damage, block.Hp);
    }

    [Fact]
    public void Flying_LiftsOff()
    {
        var (world, p) = Casting(SkillType.Flying);

        world.Run(30, (1, Input(Buttons.Skill, Buttons.Skill)));

        Assert.Equal(MovementState.Airborne, p.State);
        Assert.True(p.Position.Y > 1f);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Bind_HoldsThePlayerInFrontInPlace_OnlyWherePvpIsAllowed(bool casterOutsidePvpZone)
    {
        var (world, _) = Casting(SkillType.Bind, new Vector3(0f, 0f, 5f));
        var target = world.Players[2];
        // This zone covers x -2..2 and z 3..7, which holds the target at z=5 but not the caster at
        // the origin.
        if (casterOutsidePvpZone) world.PvpOnlyZone = new Aabb(new Vector3(-2f, 0f, 3f), new Vector3(2f, 3f, 7f));

        world.Run(1, (1, Input(Buttons.Skill, aim: Vector3.UnitZ)));
        // After the bind, the target pushes +X for 30 ticks. It stays at exactly x=0 only when no
        // zone keeps the caster out of PvP.
        world.Run(30, (2, Input(moveX: 1f)));

        Assert.Equal(!casterOutsidePvpZone, target.Position.X == 0f);
    }

    [Fact]
    public void Stun_ShutsOffAnActiveSustainedSkill()
    {
        var (world, p) = Casting(SkillType.Invisible);
        world.Run(1, (1, Input(Buttons.Skill, Buttons.Skill)));
        Assert.True(p.SkillActive);

        // The stun is set directly on the state. One tick later the skill is off, even though
        // Skill is still held.
        p.Condition = ConditionType.Stun;
        p.ConditionDuration = 1f;
        world.Run(1, (1, Input(held: Buttons.Skill)));

        Assert.False(p.SkillActive);
    }
}
