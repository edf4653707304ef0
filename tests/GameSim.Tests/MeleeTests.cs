/*
 * Exercises melee rules through short duels: weak combo chaining and the throw, strong attacks
 * from a held windup, backstab damage and a counter-sword parry. It also covers jump and dash
 * attacks, multi-hit waves, dodge rules, escaping stun and the Metallic skill. Most tests stand
 * player 2 1.5 m in front of player 1 and feed inputs tick by tick.
 */
using System.Numerics;
using static GameSim.Tests.Sim;

namespace GameSim.Tests;

public class MeleeTests
{
    /// <summary>Player 1 at the origin facing +Z; player 2 1.5 m in front, facing player 1.</summary>
    static SimWorld Duel(float victimYaw = MathF.PI)
    {
        var world = World(Vector3.Zero, new Vector3(0f, 0f, 1.5f));
        world.Players[2].FacingYaw = victimYaw;
        return world;
    }

    [Fact]
    public void WeakSwing_HitsThePlayerInFront_ForTheFirstComboDamage_AndFlinches()
    {
        var world = Duel();
        var victim = world.Players[2];

        world.Run(1, (1, Input(Buttons.Attack)));
        // The hit is not required on the press tick, so the test waits up to 30 ticks for it.
        Assert.True(world.RunUntil(() => victim.Hp < SimConfig.MaxHp, 30));

        Assert.Equal(SimConfig.MaxHp - Sword.WeakCombo[0].Damage, victim.Hp);
        Assert.Equal(ConditionType.Flinch, victim.Condition);
    }

    [Fact]
    public void WeakCombo_ChainsOnlyOnARepeatedPress_AndTheFourthStepThrows()
    {
        var world = Duel();
        var attacker = world.Players[1];
        var victim = world.Players[2];

        world.Run(1, (1, Input(Buttons.Attack)));
        // Sixty idle ticks without a second press must leave only the first step's damage, which
        // shows the combo doesn't chain by itself.
        world.Run(60);
        Assert.Equal(SimConfig.MaxHp - Sword.WeakCombo[0].Damage, victim.Hp);

        int maxStep = 0;
        for (int t = 0; t < 200 && victim.Condition != ConditionType.Thrown; t++)
        {
            // Pressing on every eighth tick keeps the chain going. ComboIndex counts from 0, so
            // the fourth step, the one that throws, is index 3.
            world.Run(1, (1, Input(t % 8 == 0 ? Buttons.Attack : Buttons.None)));
            maxStep = Math.Max(maxStep, attacker.ComboIndex);
        }
        Assert.Equal(ConditionType.Thrown, victim.Condition);
        Assert.Equal(3, maxStep);
    }

    [Fact]
    public void HoldingAttackThroughTheWindup_BecomesStrong_ThrownThenKnockdownThenGettingUp()
    {
        var world = Duel();
        var attacker = world.Players[1];
        var victim = world.Players[2];

        // Attack is both pressed and held for 15 ticks, which turns the swing into Strong.
        world.Run(15, (1, Input(Buttons.Attack, Buttons.Attack)));
        Assert.Equal(AttackKind.Strong, attacker.CurrentAttack);

        var seen = new List<ConditionType> { victim.Condition };
        for (int t = 0; t < 300; t++)
        {
            world.Run(1);
            // Only condition changes are recorded, which gives the ordered sequence asserted
            // below; a Thrown victim must also be airborne.
            if (victim.Condition == seen[^1]) continue;
            seen.Add(victim.Condition);
            if (victim.Condition == ConditionType.Thrown) Assert.Equal(MovementState.Airborne, victim.State);
        }
        Assert.Equal(SimConfig.MaxHp - Sword.Strong.Damage, victim.Hp);
        Assert.Equal(new[] { ConditionType.Normal, ConditionType.Thrown, ConditionType.Knockdown,
                             ConditionType.GettingUp, ConditionType.Normal }, seen);
    }

    [Fact]
    public void AHitFromBehind_DealsTheBackstabMultiplier()
    {
        var world = Duel(victimYaw: 0f);
        var victim = world.Players[2];

        world.Run(1, (1, Input(Buttons.Attack)));
        world.RunUntil(() => victim.Hp < SimConfig.MaxHp, 30);

        Assert.Equal(Sword.WeakCombo[0].Damage * Combat.BackstabMultiplier, victim.LastDamageTaken);
    }

    [Theory]
    [InlineData(MathF.PI, true)]
    [InlineData(0f, false)]
    public void CounterSwordGuard_ParriesOnlyFromTheFront(float guardYaw, bool parries)
    {
        var world = Duel(guardYaw);
        var attacker = world.Players[1];
        var guard = world.Players[2];
        guard.SetLoadout(WeaponType.CounterSword, WeaponType.Smg, WeaponType.Revolver);
        // The bystander stands beside the guard, so a successful parry must also keep the swing
        // from reaching it.
        var bystander = world.AddPlayer(3, new Vector3(0.6f, 0f, 1.5f));
        bystander.FacingYaw = MathF.PI;

        // Special is held on the attack tick and for 30 more ticks, which keeps the guard up
        // through the attacker's swing.
        world.Run(1, (1, Input(Buttons.Attack)), (2, Input(held: Buttons.Special)));
        world.Run(30, (2, Input(held: Buttons.Special)));

        // Facing the attacker (yaw PI), the parry stuns the attacker and nobody loses HP; facing
        // away, the swing lands.
        Assert.Equal(parries, attacker.Condition == ConditionType.Stun);
        Assert.Equal(parries, guard.Hp == SimConfig.MaxHp);
        Assert.Equal(parries, bystander.Hp == SimConfig.MaxHp);
    }

    [Fact]
    public void JumpAttack_CostsSp_Plunges_AndHitsOnLanding()
    {
        var world = Duel();
        var attacker = world.Players[1];
        var victim = world.Players[2];

        world.Run(1, (1, Input(Buttons.Jump)));
        // Five ticks after the jump the attacker is still in the air, so Attack becomes a jump
        // attack that costs SP and plunges.
        world.Run(5);
        world.Run(1, (1, Input(Buttons.Attack)));
        Assert.Equal(AttackKind.JumpAttack, attacker.CurrentAttack);
        Assert.Equal(SimConfig.MaxSp - SimConfig.JumpAttackSpCost, attacker.Sp);
        Assert.True(attacker.Velocity.Y <= -Sword.PlungeFallSpeed);
        // The plunge deals nothing while airborne; the damage comes after landing.
        Assert.Equal(SimConfig.MaxHp, victim.Hp);

        Assert.True(world.RunUntil(() => victim.Hp < SimConfig.MaxHp, 30));
        Assert.Equal(MovementState.Grounded, attacker.State);
        Assert.Equal(SimConfig.MaxHp - Sword.JumpAttack.Damage, victim.Hp);
        Assert.Equal(ConditionType.Stun, victim.Condition);
    }

    [Fact]
    public void DashAttack_LungesForward_AndChainsIntoStrongFromItsRecovery()
    {
        var world = World(Vector3.Zero);
        var p = world.Players[1];

        // With the default loadout, Special alone starts a dash attack.
        world.Run(1, (1, Input(Buttons.Special)));
        Assert.Equal(AttackKind.Dash, p.CurrentAttack);
        Assert.True(world.RunUntil(() => p.AttackPhase == AttackPhase.Recovery, 60));
        Assert.True(p.Position.Z > 2f);

        // An Attack press during the dash's recovery chains straight into a Strong windup.
        world.Run(1, (1, Input(Buttons.Attack)));
        Assert.Equal(AttackKind.Strong, p.CurrentAttack);
        Assert.Equal(AttackPhase.Windup, p.AttackPhase);
    }

    [Fact]
    public void MultiHitAttack_HitsOncePerWave()
    {
        var world = Duel();
        world.Players[1].SetLoadout(WeaponType.StormBat, WeaponType.Smg, WeaponType.Revolver);
        var bash = Melee.Kit(WeaponType.StormBat).DashAtk!.Value;

        world.Run(1, (1, Input(Buttons.Special)));
        world.Run(120);

        // The bash must hit once per wave, so the total damage is the per-hit damage times the
        // wave count.
        Assert.Equal(SimConfig.MaxHp - bash.Damage * bash.MultiHitWaves, world.Players[2].Hp);
    }

    [Fact]
    public void NoAttackStarts_WhileDodging()
    {
        var world = World(Vector3.Zero);
        var p = world.Players[1];

        world.Run(1, (1, Input(Buttons.Dodge)));
        // An Attack pressed on the tick after the dodge starts must not begin an attack.
        world.Run(1, (1, Input(Buttons.Attack)));

        Assert.Equal(MovementState.Dodging, p.State);
        Assert.Equal(AttackPhase.None, p.AttackPhase);
    }

    [Theory]
    [InlineData(60f, true)]
    [InlineData(40f, false)]
    public void DodgingOutOfStun_NeedsFaintMinSp_AndChargesFaintCost(float sp, bool escapes)
    {
        var world = World(Vector3.Zero);
        var p = world.Players[1];
        p.Condition = ConditionType.Stun;
        p.ConditionDuration = 2f;
        p.Sp = sp;

        // Sixty SP is enough to dodge out of stun and forty is not. After paying the faint cost,
        // the expected SP is clamped at zero.
        world.Run(1, (1, Input(Buttons.Dodge)));

        Assert.Equal(escapes ? ConditionType.Normal : ConditionType.Stun, p.Condition);
        if (escapes) Assert.Equal(MathF.Max(0f, sp - SimConfig.FaintCost), p.Sp);
    }

    [Fact]
    public void Metallic_HalvesMeleeDamage_AndReflectsAQuarterToTheAttacker()
    {
        var world = Duel();
        var attacker = world.Players[1];
        var metal = world.Players[2];
        metal.EquippedSkill = SkillType.Metallic;

        // Metallic is pressed and held on the attack tick and kept held until the hit, so it is
        // active when the swing lands.
        world.Run(1, (1, Input(Buttons.Attack)), (2, Input(Buttons.Skill, Buttons.Skill)));
        world.RunUntil(() => metal.LastDamageTaken > 0f, 30, (2, Input(held: Buttons.Skill)));

        float taken = Sword.WeakCombo[0].Damage * Skills.MetalDamageMult;
        Assert.Equal(taken, metal.LastDamageTaken);
        // The attacker loses the reflected fraction of the already reduced damage.
        Assert.Equal(SimConfig.MaxHp - taken * Skills.MetalReflectFrac, attacker.Hp);
    }
}
