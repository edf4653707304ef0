using System.Numerics;

namespace GameSim;

/// <summary>
/// Stats for one swing. Lengths in seconds of sim time.
/// </summary>
public readonly struct AttackSpec
{
    /// <summary>
    /// Windup, Active and Recovery run back to back; an Active of zero still gives one tick of hit
    /// checks, because the check runs before the phase ends.
    /// </summary>
    public readonly float Windup;
    public readonly float Active;
    public readonly float Recovery;
    public readonly float Damage;
    public readonly float Range;     // m
    /// <summary>
    /// Full angle, so 180 is a half-plane in front and 360 reaches every direction; the hit test
    /// compares against the cosine of half this value.
    /// </summary>
    public readonly float ArcDeg;    // full cone angle
    public readonly ConditionType OnHit;
    public readonly float ConditionDuration;
    /// <summary>
    /// Horizontal speed along the hit direction given to the victim; zero means no shove.
    /// </summary>
    public readonly float ThrowForce;
    public readonly float ThrowUpForce;

    /// <summary>
    /// Number of distinct waves this attack can hit a target on during its Active
    /// window. Default 1 (classic "one hit per swing"); each new wave can hit again.
    /// </summary>
    public readonly int MultiHitWaves;

    /// <summary>
    /// Optional arguments default to no throw and a single hit wave, so a plain swing needs only
    /// the first eight values.
    /// </summary>
    public AttackSpec(float windup, float active, float recovery, float damage, float range,
                      float arcDeg, ConditionType onHit, float conditionDuration,
                      float throwForce = 0f, float throwUpForce = 0f, int multiHitWaves = 1)
    {
        Windup = windup; Active = active; Recovery = recovery; Damage = damage;
        Range = range; ArcDeg = arcDeg; OnHit = onHit; ConditionDuration = conditionDuration;
        ThrowForce = throwForce; ThrowUpForce = throwUpForce; MultiHitWaves = multiHitWaves;
    }

    /// <summary>
    /// Example: the first weak step lasts 0.18 + 0.16 + 0.26 = 0.60 s.
    /// </summary>
    public float TotalDuration => Windup + Active + Recovery;
}

/// <summary>
/// Melee moveset + tuning for the sword kit.
/// </summary>
public static class Sword
{
    /// <summary>Allow chaining the next weak swing once the current recovery passes this fraction.</summary>
    public const float ComboChainPoint = 0.35f;
    /// <summary>
    /// Downward speed the plunge forces at least; a faster existing fall is kept.
    /// </summary>
    public const float PlungeFallSpeed = 16f;
    // Dash: a forward lunge that can chain into a ground attack.
    public const float DashLungeSpeed = 14f;
    /// <summary>
    /// Converted to ticks with a ceiling, so the window is never shorter than this.
    /// </summary>
    public const float DashChainGrace = 0.45f;           // s after Dash to chain again
    /// <summary>
    /// Example: a Strong windup of 0.55 s starts at 0.275 s, leaving half the windup.
    /// </summary>
    public const float DashChainHeadStart = 0.5f;        // first chained swing starts this far into its windup

    /// <summary>
    /// Not read by the attack code here; the charged slash depends on the attack still being held
    /// when the first weak windup ends.
    /// </summary>
    public const float StrongHoldTime = 0.16f;

    /// <summary>Weak-combo step 0.</summary>
    public static AttackSpec Weak => WeakCombo[0];

    /// <summary>The weak 4-hit chain.</summary>
    public static readonly AttackSpec[] WeakCombo =
    {
        new(0.18f, 0.16f, 0.26f, 10, 2.2f, 180, ConditionType.Flinch, 0.30f),
        new(0.16f, 0.16f, 0.26f, 10, 2.2f, 180, ConditionType.Flinch, 0.30f),
        new(0.16f, 0.16f, 0.28f, 12, 2.2f, 180, ConditionType.Flinch, 0.30f),
        // step 3 (finisher): the hit victim is thrown away, gentler than the strong hit.
        new(0.22f, 0.16f, 0.40f, 16, 2.3f, 180, ConditionType.Thrown, 0f, throwForce: 7f, throwUpForce: 4f),
    };

    // Dash attack: a forward lunge.
    public static readonly AttackSpec DashAtk = new(0.10f, 0.42f, 0.50f, 28, 1.7f, 100, ConditionType.Flinch, 0.35f);

    /// <summary>
    /// The combo step is clamped, so an out-of-range index falls back to the first or last step. An
    /// unknown kind gives a default spec with all zero stats.
    /// </summary>
    public static AttackSpec Get(AttackKind kind, int comboStep = 0) => kind switch
    {
        AttackKind.Weak => WeakCombo[System.Math.Clamp(comboStep, 0, WeakCombo.Length - 1)],
        AttackKind.Strong => Strong,
        AttackKind.JumpAttack => JumpAttack,
        AttackKind.Dash => DashAtk,
        _ => default
    };

    // ---- Heavy attack ----
    // Charged slash: throws the enemy hit.
    public static readonly AttackSpec Strong = new(0.55f, 0.20f, 0.65f, 34, 2.5f, 180, ConditionType.Thrown, 0f, 9f, 5f);

    // ---- Jump attack (plunge) ----
    public static readonly AttackSpec JumpAttack = new(0f, 0.10f, 0.35f, 20, 2.2f, 360, ConditionType.Stun, 2.5f);
}
