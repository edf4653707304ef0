/*
 * Stores the melee attack tables for each melee weapon and returns entries by weapon and attack
 * kind. Kit maps a WeaponType to one of four static MeleeKit instances and falls back to the
 * PlasmaSword kit. Get picks one AttackSpec from that kit, clamps the combo step, and returns
 * default for attack kinds the kit leaves null. Movement reads kit flags such as DashIsLunge and
 * StrongLunges to decide how an attack steers the player.
 */
using System.Numerics;

namespace GameSim;

public static class Melee
{
    /// <summary>
    /// This kit is built from the Sword tables instead of inline specs. Kit also returns it for
    /// every weapon type its switch does not name.
    /// </summary>
    static readonly MeleeKit PlasmaKit = new MeleeKit { Combo = Sword.WeakCombo, Strong = Sword.Strong, JumpAtk = Sword.JumpAttack, DashAtk = Sword.DashAtk, MoveMult = 1.00f }; // PlasmaSword
    /// <summary>
    /// A four-step combo with no dash attack, so Get returns default for AttackKind.Dash with this
    /// weapon.
    /// </summary>
    static readonly MeleeKit CounterKit = new MeleeKit
    {
        Combo = new AttackSpec[]
        {
            new AttackSpec(0.18f, 0.16f, 0.26f,  8, 2.0f, 180f, ConditionType.Flinch, 0.30f, 0f, 0f, 1),
            new AttackSpec(0.16f, 0.16f, 0.26f, 12, 2.0f, 180f, ConditionType.Flinch, 0.30f, 0f, 0f, 1),
            new AttackSpec(0.16f, 0.16f, 0.28f, 12, 2.0f, 180f, ConditionType.Flinch, 0.30f, 0f, 0f, 1),
            new AttackSpec(0.22f, 0.16f, 0.42f, 14, 2.1f, 180f, ConditionType.Thrown, 0f, 8f, 4f, 1), // finisher
        },
        Strong = new AttackSpec(0.5f, 0.18f, 0.6f, 30f, 2.2f, 150f, ConditionType.Thrown, 0f, 4f, 9f, 1),
        JumpAtk = new AttackSpec(0f, 0.1f, 0.4f, 22, 2.2f, 360f, ConditionType.Flinch, 0.35f, 0f, 0f, 1),
        DashAtk = null,
        HasGuard = true,
        MoveMult = 0.95f,
    };
    static readonly MeleeKit BatKit = new MeleeKit
    {
        Combo = new AttackSpec[]
        {
            new AttackSpec(0.26f, 0.18f, 0.34f, 22, 2.3f, 220f, ConditionType.Flinch, 0.35f, 0f, 0f, 1),
            new AttackSpec(0.24f, 0.18f, 0.40f, 26, 2.3f, 220f, ConditionType.Flinch, 0.35f, 0f, 0f, 1),
        },
        Strong = new AttackSpec(0.5f, 0.18f, 0.6f, 30f, 2.4f, 170f, ConditionType.Thrown, 0f, 16f, 6f, 1),
        JumpAtk = new AttackSpec(0f, 0.12f, 0.5f, 48, 4.5f, 24f, ConditionType.Flinch, 0.55f, 0f, 0f, 1),
        DashAtk = new AttackSpec(0.30f, 1.4f, 0.45f, 12, 2.4f, 360f, ConditionType.Flinch, 0.30f, 0f, 0f, 4),
        DashIsLunge = false,                                      // plain bash
        StrongSpins = 1,
        MoveMult = 0.93f,
    };
    /// <summary>
    /// Has no jump or dash attack. StrongLunges makes ApplyLocomotion leave velocity untouched
    /// during the strong attack's windup and active phases.
    /// </summary>
    static readonly MeleeKit DaggerKit = new MeleeKit
    {
        Combo = new AttackSpec[]
        {
            new AttackSpec(0.10f, 0.10f, 0.14f, 7, 1.8f, 150f, ConditionType.Flinch, 0.22f, 0f, 0f, 1), // fast jab
            new AttackSpec(0.08f, 0.10f, 0.14f, 7, 1.8f, 150f, ConditionType.Flinch, 0.22f, 0f, 0f, 1), // fast jab
            new AttackSpec(0.08f, 0.10f, 0.14f, 7, 1.8f, 150f, ConditionType.Flinch, 0.22f, 0f, 0f, 1), // fast jab
            new AttackSpec(0.12f, 0.10f, 0.22f, 9, 1.9f, 150f, ConditionType.Flinch, 0.30f, 0f, 0f, 1), // finisher
        },
        Strong = new AttackSpec(0.35f, 0.85f, 0.9f, 22, 1.7f, 60f, ConditionType.Flinch, 0.3f, 5.5f, 0f, 5),
        JumpAtk = null,
        DashAtk = null,
        StrongLunges = true,
        LungeSpeed = 5.5f,
        MoveMult = 1.05f,
    };

    public static bool IsMelee(WeaponType w) => w is WeaponType.PlasmaSword or WeaponType.CounterSword or WeaponType.StormBat or WeaponType.SpyDagger;

    /// <summary>
    /// Any value outside the three named cases yields PlasmaKit, including non-melee weapons, so
    /// only IsMelee tells them apart.
    /// </summary>
    public static MeleeKit Kit(WeaponType w) => w switch
    {
        WeaponType.CounterSword => CounterKit,
        WeaponType.StormBat => BatKit,
        WeaponType.SpyDagger => DaggerKit,
        _ => PlasmaKit,
    };

    public static AttackSpec Get(WeaponType w, AttackKind kind, int comboStep = 0)
    {
        MeleeKit kit = Kit(w);
        return kind switch
        {
            AttackKind.Weak => kit.Combo[Math.Clamp(comboStep, 0, kit.Combo.Length - 1)],
            AttackKind.Strong => kit.Strong,
            AttackKind.JumpAttack => kit.JumpAtk ?? default,
            AttackKind.Dash => kit.DashAtk ?? default,
            _ => default,
        };
    }
}
