// SimConfig.cs — numeric tuning.
namespace GameSim;

using System.Collections.Generic;

/// <summary>
/// Global tuning values. The consts fix the tick rate and collider size, while the public static
/// fields are process-wide tunables that Export and Apply copy by field name.
/// </summary>
public static class SimConfig
{
    public const int TickRate = 60;
    /// <summary>
    /// Timers elsewhere subtract Dt once per tick, so a duration of d seconds lasts about d * 60
    /// ticks.
    /// </summary>
    public const float Dt = 1f / TickRate;

    /// <summary>
    /// Being const, these two are skipped by both Export and Apply.
    /// </summary>
    public const float PlayerRadius = 0.34f;   // shared collider width
    public const float PlayerHeight = 1.15f;

    // stats
    public static float MaxHp = 100f;
    public static float MaxSp = 100f;
    public static float SpRegenPerSec = 12f;
    public static float SprintDrainPerSec = 5f;
    public static float DodgeCost = 20f;
    public static float WallJumpCost = 20f;
    public static float JumpAttackSpCost = 20f;
    public static float FaintCost = 90f;
    public static float FaintMinSp = 50f;
    public static float BallDrainPerSec = 5f;
    public static float StrongAttackMoveMult = 0.4f;

    // movement
    public static float RunSpeed = 6.5f;
    public static float SprintSpeed = 10.5f;
    public static float GroundAccel = 90f;
    public static float GroundFriction = 60f;
    public static float AirAccel = 30f;
    public static float JumpVelocity = 9.8f;
    public static float Gravity = 30f;
    public static float AirDashGravityMult = 1.7f;
    public static float AirDashBurst = 1f;
    public static float DodgeSpeed = 13f;
    public static float DodgeDuration = 0.26f;
    public static float WallJumpUpVelocity = 14f;
    public static float WallJumpOutSpeed = 9f;
    public static float WallJumpMinExitDot = 0.35f;
    public static float StepUpHeight = 0.55f;
    public static float WallStickDuration = 0.14f;
    public static float TurnSpeedRadPerSec = 20f;

    /// <summary>
    /// Measured in ticks, not seconds. As an int field, it is widened to float on export and
    /// truncated on apply.
    /// </summary>
    public static int InputBufferTicks = 6;

    // non-const tunables by field name
    public static Dictionary<string, float> Export()
    {
        // Public static fields are read by reflection. Consts are skipped via IsLiteral, and ints
        // are widened to float so every value fits one dictionary.
        var values = new Dictionary<string, float>();
        foreach (var f in typeof(SimConfig).GetFields())
        {
            if (f.IsLiteral) continue;
            if (f.FieldType == typeof(float)) values[f.Name] = (float)f.GetValue(null)!;
            else if (f.FieldType == typeof(int)) values[f.Name] = (int)f.GetValue(null)!;
        }
        return values;
    }

    public static void Apply(IReadOnlyDictionary<string, float> values)
    {
        // Unknown names and consts are skipped. Int fields get the float truncated toward zero, so
        // 6.9 becomes 6. Fields missing from the dictionary keep their current values.
        foreach (var (name, value) in values)
        {
            var f = typeof(SimConfig).GetField(name);
            if (f == null || f.IsLiteral) continue;
            if (f.FieldType == typeof(float)) f.SetValue(null, value);
            else if (f.FieldType == typeof(int)) f.SetValue(null, (int)value);
        }
    }
}
