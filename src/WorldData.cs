/*
 * Declares the enums shared by the simulation for attack phases and kinds, movement and condition
 * states, skills, weapons and input buttons, plus constant stat tables for the hand gun and rail
 * gun.
 */
namespace GameSim;

public enum AttackPhase { None, Windup, Active, Recovery }

public enum AttackKind { None, Weak, Strong, JumpAttack, Dash }

public enum MovementState { Grounded, Airborne, Dodging, WallStick }

public enum ConditionType { Normal, Flinch, Stun, Thrown, Knockdown, GettingUp }

public enum SkillType
{
    Shield,
    Anchoring,
    Invisible,
    Block,
    Flying,
    Bind,
    Metallic,
    None
}

public enum WeaponType
{
    PlasmaSword,
    CounterSword,
    StormBat,
    SpyDagger,
    // Ranged
    Smg,
    HandGun,
    Revolver,
    BurstShotgun,
    RailGun
}

/// <summary>Hand gun stats.</summary>
public static class HandGunSpec
{
    public const float Damage = 13f;
    /// <summary>
    /// The fire interval is counted in simulation ticks, while ReloadTime is a float value.
    /// </summary>
    public const int RofTicks = 24;
    public const int MagSize = 15;
    public const float ReloadTime = 2.2f;
    public const float Range = 35f;
    public const float MoveMult = 1f;
}

/// <summary>Rail Gun: charge-time / ammo / reload.</summary>
public static class RailSpec
{
    public const float ChargeTime = 1.2f;
    public const float DamageMin = 30f;
    public const float DamageMax = 140f;      // at FullChargeThreshold
    public const int MagSize = 4;
    public const float ReloadTime = 3.2f;
    public const float Range = 150f;
    public const float MoveMult = 0.85f;
    public const float ChargingMoveMult = 0.55f;
    /// <summary>
    /// This is a fraction below 1, so a charge does not have to reach exactly full to count as
    /// full.
    /// </summary>
    public const float FullChargeThreshold = 0.95f;
    public const float ThrowForce = 10f;
    public const float ThrowUpForce = 5f;
}

/// <summary>
/// Each button has its own bit, so several held buttons combine into one value with bitwise OR.
/// None (0) means no button is pressed.
/// </summary>
[Flags]
public enum Buttons : uint
{
    None = 0,
    Jump = 1 << 0,
    Sprint = 1 << 1,
    Dodge = 1 << 2,
    Attack = 1 << 3,
    Special = 1 << 4,
    Skill = 1 << 5,
    Slot1 = 1 << 6,
    Slot2 = 1 << 7,
    Slot3 = 1 << 8,
    Reload = 1 << 9
}
