/*
 * Tests ranged weapons with player 1 shooting at player 2 a few metres ahead. It covers ammo and
 * damage per shot, rail charge scaling, the switch lock and refused switching while stunned, and
 * headshots. It also covers shotgun falloff, automatic and manual reloads, Shield blocking, and a
 * hit knocking a flyer out of Flying.
 */
using System.Numerics;
using static GameSim.Tests.Sim;

namespace GameSim.Tests;

public class RangedTests
{
    static readonly Vector3 Ahead = Vector3.UnitZ;

    /// <summary>Player 1 at the origin holding `weapon`; player 2 `distance` m ahead, facing player 1.</summary>
    static SimWorld Shooting(WeaponType weapon, float distance = 5f)
    {
        var world = World(Vector3.Zero, new Vector3(0f, 0f, distance));
        // The weapon under test goes in slot 0, so it is active from the start.
        world.Players[1].SetLoadout(weapon, WeaponType.PlasmaSword, WeaponType.Revolver);
        world.Players[2].FacingYaw = MathF.PI;
        return world;
    }

    [Fact]
    public void Smg_HeldOnATarget_SpendsAmmoAndDealsItsDamage()
    {
        var world = Shooting(WeaponType.Smg);

        // Attack is pressed and held for one tick, which fires a single round straight ahead.
        world.Run(1, (1, Input(Buttons.Attack, Buttons.Attack, aim: Ahead)));

        Assert.Equal(SmgSpec.MagSize - 1, world.Players[1].SmgAmmo);
        Assert.Equal(SimConfig.MaxHp - SmgSpec.Damage, world.Players[2].Hp);
    }

    [Fact]
    public void Rail_ChargedAndReleased_FiresOneShotScaledByCharge()
    {
        var world = Shooting(WeaponType.RailGun);

        // Thirty-six held ticks and then a release fire one shot. The expected damage lies halfway
        // between the minimum and maximum, which means a charge of 0.5.
        world.Run(36, (1, Input(held: Buttons.Attack, aim: Ahead)));
        Assert.Equal(SimConfig.MaxHp, world.Players[2].Hp);
        world.Run(1, (1, Input(aim: Ahead)));

        Assert.Equal(RailSpec.MagSize - 1, world.Players[1].RailAmmo);
        Assert.Equal(SimConfig.MaxHp - (RailSpec.DamageMin + (RailSpec.DamageMax - RailSpec.DamageMin) * 0.5f), world.Players[2].Hp, 1);
    }

    [Fact]
    public void SetLoadoutThenSlot2_SwitchesAndRefills_AndTheSwitchLockHoldsFire()
    {
        var world = World(Vector3.Zero, new Vector3(0f, 0f, 5f));
        var p = world.Players[1];
        p.SmgAmmo = 0;

        p.SetLoadout(WeaponType.PlasmaSword, WeaponType.Smg, WeaponType.Revolver);
        Assert.Equal(SmgSpec.MagSize, p.SmgAmmo);

        // Slot2 switches to the SMG on this tick, but the 10 held ticks after it fire nothing
        // while the switch lock holds.
        world.Run(1, (1, Input(Buttons.Slot2 | Buttons.Attack, Buttons.Attack, aim: Ahead)));
        Assert.Equal(WeaponType.Smg, p.ActiveWeapon);
        world.Run(10, (1, Input(held: Buttons.Attack, aim: Ahead)));
        Assert.Equal(SmgSpec.MagSize, p.SmgAmmo);

        // By the next ten ticks the lock has ended and rounds are spent.
        world.Run(10, (1, Input(held: Buttons.Attack, aim: Ahead)));
        Assert.True(p.SmgAmmo < SmgSpec.MagSize);
    }

    [Fact]
    public void WeaponSwitch_IsRefusedWhileStunned()
    {
        var world = World(Vector3.Zero);
        var p = world.Players[1];
        p.Condition = ConditionType.Stun;
        // A one-second stun outlasts the single tick, so the Slot2 press is refused; once the
        // player is back to Normal, the same press switches slots.
        p.ConditionDuration = 1f;

        world.Run(1, (1, Input(Buttons.Slot2)));
        Assert.Equal(0, p.ActiveSlot);

        p.Condition = ConditionType.Normal;
        world.Run(1, (1, Input(Buttons.Slot2)));
        Assert.Equal(1, p.ActiveSlot);
    }

    [Fact]
    public void Headshot_CountsHeadMult()
    {
        var world = Shooting(WeaponType.HandGun);

        // The aim rises 0.04 per metre, or 0.2 m over the 5 m gap, which is enough to reach the
        // head.
        world.Run(1, (1, Input(Buttons.Attack, Buttons.Attack, aim: new Vector3(0f, 0.04f, 1f))));

        Assert.Equal(SimConfig.MaxHp - HandGunSpec.Damage * Ranged.HeadMult, world.Players[2].Hp, 3);
    }

    [Theory]
    [InlineData(3f, true)]
    [InlineData(12f, false)]
    public void Shotgun_LosesDamageWithDistance(float distance, bool fullDamage)
    {
        var world = Shooting(WeaponType.BurstShotgun, distance);

        world.Run(1, (1, Input(Buttons.Attack, Buttons.Attack, aim: Ahead)));

        // LastDamageTaken holds one pellet's damage; at 3 m it equals full damage and at 12 m it
        // is lower.
        float perPellet = world.Players[2].LastDamageTaken;
        Assert.True(perPellet > 0f);
        Assert.Equal(fullDamage, perPellet == ShotgunSpec.DamagePerPellet);
    }

    [Fact]
    public void EmptyMagazine_ReloadsByItself_AndReloadRefillsAfterReloadTime()
    {
        var world = Shooting(WeaponType.Smg);
        var p = world.Players[1];
        p.SmgAmmo = 1;
        int reloadTicks = (int)MathF.Ceiling(SmgSpec.ReloadTime * 60f);

        // Firing the last round starts a reload, and after ReloadTime in ticks plus one the
        // magazine is full.
        world.Run(1, (1, Input(Buttons.Attack, Buttons.Attack, aim: Ahead)));
        Assert.Equal(0, p.SmgAmmo);
        world.Run(reloadTicks + 1);
        Assert.Equal(SmgSpec.MagSize, p.SmgAmmo);

        p.SmgAmmo = 10;
        world.Run(1, (1, Input(Buttons.Reload)));
        // Counting the press tick, reloadTicks - 4 ticks pass with no refill; six more ticks,
        // reloadTicks + 2 in all, complete it.
        world.Run(reloadTicks - 5);
        Assert.Equal(10, p.SmgAmmo);
        world.Run(6);
        Assert.Equal(SmgSpec.MagSize, p.SmgAmmo);
    }

    [Fact]
    public void ShieldFacingTheShot_TakesSpInsteadOfHp()
    {
        var world = Shooting(WeaponType.HandGun);
        var target = world.Players[2];
        target.EquippedSkill = SkillType.Shield;
        // Holding Skill for 20 ticks raises the shield before the shot.
        world.Run(20, (2, Input(held: Buttons.Skill)));
        Assert.True(target.SkillActive);
        float sp = target.Sp;

        world.Run(1, (1, Input(Buttons.Attack, Buttons.Attack, aim: Ahead)), (2, Input(held: Buttons.Skill)));

        Assert.Equal(SimConfig.MaxHp, target.Hp);
        // Tick has already advanced past the blocking step, hence Tick - 1.
        Assert.Equal(world.Tick - 1, target.ShieldBlockTick);
        // The block costs at least ShieldBlockExtraSp of SP, with 0.01 of slack.
        Assert.True(target.Sp < sp - Skills.ShieldBlockExtraSp + 0.01f);
    }

    [Fact]
    public void ARangedHitOnAFlyingPlayer_TurnsFlyingOff()
    {
        var world = Shooting(WeaponType.HandGun);
        var flyer = world.Players[2];
        flyer.EquippedSkill = SkillType.Flying;
        world.Run(1, (2, Input(Buttons.Skill, Buttons.Skill)));
        world.Run(10, (2, Input(held: Buttons.Skill)));
        Assert.True(flyer.SkillActive);
        float sp = flyer.Sp;

        // Aims from the muzzle height at the origin to a point 0.6 m above the flyer's feet.
        var aim = flyer.Position + new Vector3(0f, 0.6f, 0f) - new Vector3(0f, Ranged.MuzzleHeight, 0f);
        world.Run(1, (1, Input(Buttons.Attack, Buttons.Attack, aim: aim)), (2, Input(held: Buttons.Skill)));

        Assert.True(flyer.Hp < SimConfig.MaxHp);
        Assert.False(flyer.SkillActive);
        // Besides the hit, SP falls by FlyHitSpDrain or more, allowing 1 point of slack.
        Assert.True(flyer.Sp < sp - Skills.FlyHitSpDrain + 1f);
    }
}
