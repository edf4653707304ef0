using System;
using System.Numerics;

namespace GameSim;

/// <summary>
/// Runs the per-tick melee state machine, hit resolution, hit reactions and respawn. Timers advance
/// by the fixed tick, not by real time.
/// </summary>
public static class Combat
{
    /// <summary>
    /// Knockdown and get-up lengths are fixed here, not read from the attack spec.
    /// </summary>
    public const float KnockdownDuration = 1.0f;
    public const float GettingUpDuration = 0.7f;
    public const float BackstabMultiplier = 1.5f;

    /// <summary>Advance condition timers.</summary>
    public static void TickConditions(PlayerState p)
    {
        // ConditionTime is only counted while a condition is active.
        if (p.Condition == ConditionType.Normal) return;
        p.ConditionTime += SimConfig.Dt;
        switch (p.Condition)
        {
            case ConditionType.Flinch:
            case ConditionType.Stun:
                if (p.ConditionTime >= p.ConditionDuration) SetCondition(p, ConditionType.Normal);
                break;
            // Thrown has no timer; it ends only on landing, so a victim who never lands stays
            // Thrown.
            case ConditionType.Thrown:
                // On landing: a recovered throw ends clean, otherwise the rider is knocked down.
                if (p.State == MovementState.Grounded)
                    SetCondition(p, p.ThrownRecovered ? ConditionType.Normal : ConditionType.Knockdown);
                break;
            case ConditionType.Knockdown:
                if (p.ConditionTime >= KnockdownDuration) SetCondition(p, ConditionType.GettingUp);
                break;
            case ConditionType.GettingUp:
                if (p.ConditionTime >= GettingUpDuration) SetCondition(p, ConditionType.Normal);
                break;
        }
    }

    /// <summary>
    /// Resetting the timer here means every condition change starts its own clock from zero.
    /// </summary>
    private static void SetCondition(PlayerState p, ConditionType c)
    {
        p.Condition = c;
        p.ConditionTime = 0f;
    }

    /// <summary>
    /// Attack state machine. Handles new input, phase timing, and hit resolution.
    /// </summary>
    public static void TickAttack(SimWorld world, PlayerState p, in InputCommand input)
    {
        // Weapon-switch debounce counts down even while busy.
        Ranged.TickWeaponSwitch(p, in input);

        // The ball carrier cannot guard or swing, but reload still ticks so a carrier comes out of
        // it with progress kept.
        if (world.Touchdown?.CarrierId == p.Id)
        {
            p.GuardActive = false;
            if (p.AttackPhase != AttackPhase.None) CancelAttack(p);
            Ranged.TickReload(p, in input);
            return;
        }
        // Metallic Transformation: no attacking while the skin is up.
        if (p.SkillActive && p.EquippedSkill == SkillType.Metallic)
        {
            p.GuardActive = false;
            if (p.AttackPhase != AttackPhase.None) CancelAttack(p);
            return;
        }
        // An anchor in progress skips attack handling completely, debounce excepted.
        if (p.AnchorPhase != 0) return;

        if (!Melee.IsMelee(p.ActiveWeapon))
        {
            p.GuardActive = false;
            Ranged.TickRanged(world, p, in input);
            return;
        }

        // The guard only applies to a neutral rider, so starting a swing or taking a hit drops it
        // on the same tick.
        var kit = Melee.Kit(p.ActiveWeapon);

        // Hold-style block: as long as Special is held in a neutral state the rider
        // stands ready to parry.
        p.GuardActive = kit.HasGuard && input.IsHeld(Buttons.Special)
            && p.AttackPhase == AttackPhase.None && p.Condition == ConditionType.Normal
            && p.WeaponSwitchLock <= 0f
            && (p.State == MovementState.Grounded || p.State == MovementState.Airborne);
        // Right after a weapon switch no new attack starts.
        if (p.WeaponSwitchLock > 0f && p.AttackPhase == AttackPhase.None) return;

        // Buffer a chain input while a weak swing is going.
        if (input.WasPressed(Buttons.Attack) && p.AttackPhase != AttackPhase.None
            && p.CurrentAttack == AttackKind.Weak
            && p.ComboIndex < kit.Combo.Length - 1)
            p.ComboQueued = true;
        // Attack during the dash's recovery chains straight into the Strong attack.
        if (input.WasPressed(Buttons.Attack) && p.CurrentAttack == AttackKind.Dash
            && p.AttackPhase == AttackPhase.Recovery)
        {
            // The Strong windup starts partway in, just like the chain from the dash grace window.
            p.CurrentAttack = AttackKind.Strong;
            p.AttackPhase = AttackPhase.Windup;
            p.AttackTime = kit.Strong.Windup * Sword.DashChainHeadStart;
            p.ComboIndex = 0;
            p.DashChainUntilTick = -1;
        }
        // A new swing can start and then advance on this same tick.
        if (p.AttackPhase == AttackPhase.None) TryStartAttack(world, p, in input);

        if (p.AttackPhase == AttackPhase.None) return;

        // Time is advanced before the phase checks, so a phase ends on the first tick its time
        // reaches its length.
        p.AttackTime += SimConfig.Dt;

        var spec = Melee.Get(p.ActiveWeapon, p.CurrentAttack, p.ComboIndex);

        // Lunging attacks keep pushing forward every tick of windup and active.
        if ((p.CurrentAttack == AttackKind.Dash && kit.DashIsLunge
            || p.CurrentAttack == AttackKind.Strong && kit.StrongLunges)
            && p.AttackPhase is AttackPhase.Windup or AttackPhase.Active)
        {
            // A smooth sine over the swing's full windup+active length.
            float swingLen = spec.Windup + spec.Active;
            // Windup and active time are joined into one 0..1 value. Example: windup 0.10, active
            // 0.42, 0.21 s into active gives 0.31/0.52, about 0.60.
            float phaseT = Math.Clamp((p.AttackPhase == AttackPhase.Windup
                ? p.AttackTime : spec.Windup + p.AttackTime) / swingLen, 0f, 1f);
            float ease = MathF.Sin(phaseT * MathF.PI);
            // Speed never drops below 20% of LungeSpeed, so the lunge still moves at the start and
            // end of the sine curve.
            float speed = kit.LungeSpeed * (0.20f + 0.80f * ease);
            p.Velocity.X = MathF.Sin(p.FacingYaw) * speed;
            p.Velocity.Z = MathF.Cos(p.FacingYaw) * speed;

            // Multi-hit lunges carry the riders this attacker flinched along and keep
            // them in front of the attacker.
            if (spec.MultiHitWaves > 1 && p.AttackPhase == AttackPhase.Active)
            {
                foreach (var (id, victim) in world.Players)
                {
                    if (id == p.Id) continue;
                    if (victim.Condition != ConditionType.Flinch || victim.LastHitByPlayerId != p.Id) continue;
                    victim.Velocity.X = p.Velocity.X;
                    victim.Velocity.Z = p.Velocity.Z;
                    var fwd = new Vector3(MathF.Sin(p.FacingYaw), 0, MathF.Cos(p.FacingYaw));
                    var toV = victim.Position - p.Position;
                    toV.Y = 0;
                    float depth = Vector3.Dot(toV, fwd);
                    // Victims are kept at least 0.6 m ahead along the attacker's facing so they
                    // stay inside the hit cone for later waves.
                    float minDepth = 0.6f;
                    if (depth < minDepth)
                        victim.Position += fwd * (minDepth - depth);
                }
            }
        }

        switch (p.AttackPhase)
        {
            case AttackPhase.Windup:
                if (p.CurrentAttack == AttackKind.JumpAttack)
                {
                    // Plunge: dive at high velocity; the impact comes on landing.
                    p.Velocity.X = 0f; p.Velocity.Z = 0f;
                    // Min with a negative value: an already faster fall is kept.
                    p.Velocity.Y = MathF.Min(p.Velocity.Y, -Sword.PlungeFallSpeed);
                    if (p.State == MovementState.Grounded)
                    {
                        p.AttackPhase = AttackPhase.Active;  // impact frame is instant
                        p.AttackTime = 0f;
                        // The impact tick begins with an empty victim ledger, so everyone in the
                        // full circle can be hit.
                        p.HitVictims.Clear();
                        return;
                    }
                }
                else
                {
                    // Charged slash: still holding attack when the first weak swing's
                    // windup ends => remap THIS swing into the Strong attack.
                    if (p.CurrentAttack == AttackKind.Weak && p.ComboIndex == 0
                        && input.IsHeld(Buttons.Attack) && p.AttackTime >= spec.Windup)
                    {
                        // The swing becomes Strong as its windup ends, so the Strong windup check
                        // below usually passes at once and the hit becomes active right away.
                        p.CurrentAttack = AttackKind.Strong;
                        spec = Melee.Get(p.ActiveWeapon, AttackKind.Strong, 0);
                    }
                    if (p.AttackTime >= spec.Windup)
                    {
                        p.AttackPhase = AttackPhase.Active;
                        p.AttackTime = 0f;
                        p.HitVictims.Clear();
                        p.AttackWaveIndex = 0;
                        return;
                    }
                }
                break;

            case AttackPhase.Active:
                // Multi-hit: split the active window into `MultiHitWaves` sub-frames; a new
                // wave clears the per-swing victim ledger so targets can be hit again.
                if (spec.MultiHitWaves > 1)
                {
                    // Example: Active 0.42 with 3 waves gives 0.14 s slices; at 0.30 s the wave is
                    // 2. The min keeps the final tick, where time reaches Active, in the last
                    // wave.
                    int wave = Math.Min(spec.MultiHitWaves - 1,
                        (int)(p.AttackTime / (spec.Active / spec.MultiHitWaves)));
                    if (wave != p.AttackWaveIndex)
                    {
                        p.AttackWaveIndex = wave;
                        p.HitVictims.Clear();
                    }
                }
                ResolveHits(world, p, in spec);
                if (p.AttackTime >= spec.Active)
                {
                    p.AttackPhase = AttackPhase.Recovery;
                    p.AttackTime = 0f;
                    return;
                }
                break;

            case AttackPhase.Recovery:
                // Example: recovery 0.26 can chain from 0.091 s. Without a queued press the
                // recovery runs its full length.
                if (p.CurrentAttack == AttackKind.Weak && p.ComboQueued
                    && p.AttackTime >= spec.Recovery * Sword.ComboChainPoint)
                {
                    p.ComboIndex++;
                    p.ComboQueued = false;
                    p.AttackPhase = AttackPhase.Windup;
                    p.AttackTime = 0f;
                    return;
                }
                if (p.AttackTime >= spec.Recovery)
                {
                    if (p.CurrentAttack == AttackKind.Dash)
                        p.DashChainUntilTick = world.Tick + (int)MathF.Ceiling(Sword.DashChainGrace / SimConfig.Dt);
                    CancelAttack(p);
                }
                break;
        }
    }

    private static void TryStartAttack(SimWorld world, PlayerState p, in InputCommand input)
    {
        // A flinching rider may still start a swing; stun, thrown, knockdown and get-up block it.
        if (p.Condition is not (ConditionType.Normal or ConditionType.Flinch)) return;
        // No attacking mid-dodge.
        if (p.State == MovementState.Dodging) return;

        var kind = AttackKind.None;
        if (p.State == MovementState.Airborne)
        {
            if (input.WasPressed(Buttons.Attack) && Melee.Kit(p.ActiveWeapon).JumpAtk is { } && p.TrySpendSp(SimConfig.JumpAttackSpCost))
                kind = AttackKind.JumpAttack;
        }
        else if (input.WasPressed(Buttons.Special) && Melee.Kit(p.ActiveWeapon).DashAtk is { })
            // No SP cost, no charge window.
            kind = AttackKind.Dash;

        // Dash chain input.
        bool chainFinisher = false;
        // The dash chain takes priority over a plain weak swing when both could start.
        if (kind == AttackKind.None && input.WasPressed(Buttons.Attack)
            && world.Tick <= p.DashChainUntilTick && p.State != MovementState.Airborne)
        {
            kind = AttackKind.Strong;
            chainFinisher = true;
            p.DashChainUntilTick = -1;
        }
        // Pressed or held attack input starts a new weak combo on the ground.
        else if (input.WasPressed(Buttons.Attack) || input.IsHeld(Buttons.Attack))
        {
            if (p.State != MovementState.Airborne)
            {
                kind = AttackKind.Weak;
                p.ComboIndex = 0;
            }
        }

        if (kind == AttackKind.None) return;

        p.CurrentAttack = kind;
        p.AttackPhase = AttackPhase.Windup;
        // Hold time is reset on every start.
        p.AttackTime = chainFinisher ? Melee.Kit(p.ActiveWeapon).Strong.Windup * Sword.DashChainHeadStart : 0f;
        p.AttackHoldTime = 0f;
    }

    /// <summary>
    /// Clears the attack fields only; the victim ledger and wave index are reset when the next
    /// Active phase begins.
    /// </summary>
    public static void CancelAttack(PlayerState p)
    {
        p.AttackPhase = AttackPhase.None;
        p.CurrentAttack = AttackKind.None;
        p.AttackTime = 0f;
        p.ComboIndex = 0;
        p.ComboQueued = false;
    }

    /// <summary>Arc/range check vs. every other player: cone test on the ground plane,
    /// each victim is hit at most once per wave, and only where PvP is allowed.</summary>
    private static void ResolveHits(SimWorld world, PlayerState attacker, in AttackSpec spec)
    {
        var forward = new Vector3(MathF.Sin(attacker.FacingYaw), 0f, MathF.Cos(attacker.FacingYaw));
        // Example: ArcDeg 100 gives cos(50°) ≈ 0.64 as the lowest dot product still inside the
        // cone.
        float halfArcCos = MathF.Cos(spec.ArcDeg * 0.5f * MathF.PI / 180f);

        foreach (var (victimId, victim) in world.Players)
        {
            if (victimId == attacker.Id || attacker.HitVictims.Contains(victimId)) continue;
            var toVictimFull = victim.Position - attacker.Position;
            // A swing is a horizontal bubble: targets too far above or below are out of reach.
            if (MathF.Abs(toVictimFull.Y) > 1.6f) continue;
            Vector3 toVictim = new(toVictimFull.X, 0, toVictimFull.Z);
            float dist = toVictim.Length();
            // Range is measured from the victim's capsule edge. Example: Range 2.2 reaches centres up
            // to 2.54 m apart.
            if (dist - SimConfig.PlayerRadius > spec.Range) continue;
            // Melee target must exist in front of us in the cone's horizontal plane.
            if (dist > 0.05f)
            {
                var dir = toVictim / dist;
                if (Vector3.Dot(forward, dir) < halfArcCos) continue;
            }

            // The victim goes into the ledger before the PvP check, so a blocked target is not
            // tested again this wave.
            attacker.HitVictims.Add(victimId);
            if (!world.PvpAllowed(attacker.Position, victim.Position)) continue;

            ApplyHit(attacker, victim, in spec);
            // A parry or a reflected death cancels the swing, so the rest of the wave is not hit.
            if (attacker.AttackPhase != AttackPhase.Active) return;
        }
    }

    private static void ApplyHit(PlayerState attacker, PlayerState victim, in AttackSpec spec)
    {
        // Direction attacker → victim, horizontal.
        var toVictim = victim.Position - attacker.Position;
        var hitDir = new Vector3(toVictim.X, 0, toVictim.Z);
        // Overlapping riders leave hitDir near zero, so no backstab, no guard and no shove
        // direction apply.
        if (hitDir.LengthSquared() > 0.001f) hitDir = Vector3.Normalize(hitDir);

        // Victim facing vs. direction to attacker decides backstab and block.
        var victimForward = new Vector3(MathF.Sin(victim.FacingYaw), 0, MathF.Cos(victim.FacingYaw));
        // Dot above 0.3 means the victim faces the same way the hit travels, that is with the
        // attacker behind.
        bool victimFacingAway = Vector3.Dot(victimForward, hitDir) > 0.3f;   // attacker behind target

        // A parry needs the victim to face the attacker within the 0.2 dot threshold; side hits go
        // through.
        if (victim.GuardActive && !victimFacingAway && Vector3.Dot(victimForward, -hitDir) > 0.2f)
        {
            // Parry: the attacker eats a short stun and the hit does nothing.
            attacker.Condition = ConditionType.Stun;
            attacker.ConditionTime = 0f;
            attacker.ConditionDuration = 1.2f;
            attacker.Velocity = new Vector3(0f, MathF.Min(attacker.Velocity.Y, 0f), 0f);
            CancelAttack(attacker);
            return;
        }

        float dmg = spec.Damage * (victimFacingAway ? BackstabMultiplier : 1f);

        // Metallic Transformation: halves the damage and reflects part of it back.
        if (victim.SkillActive && victim.EquippedSkill == SkillType.Metallic)
        {
            dmg *= Skills.MetalDamageMult;   // metal is tough, not immortal
            // The reflection comes from the already halved damage. Example: 20 becomes 10 taken
            // and 2.5 reflected.
            float back = dmg * Skills.MetalReflectFrac;
            attacker.Hp -= back;
            attacker.LastDamageTaken = back;
            attacker.LastHitByPlayerId = victim.Id;
            attacker.LastHitDir = -hitDir;
            if (attacker.Hp <= 0f) Respawn(attacker);
        }

        victim.Hp -= dmg;
        victim.LastDamageTaken = dmg;
        victim.LastHitByPlayerId = attacker.Id;
        victim.LastHitDir = hitDir;

        if (victim.Hp <= 0f) Respawn(victim);
        else ApplyCondition(victim, in spec, hitDir);
    }

    private static void ApplyCondition(PlayerState victim, in AttackSpec spec, Vector3 hitDir)
    {
        switch (spec.OnHit)
        {
            case ConditionType.Flinch:
                // A flinch never overrides stun, thrown, knockdown or get-up.
                if (victim.Condition is not (ConditionType.Normal or ConditionType.Flinch)) return;
                SetCondition(victim, ConditionType.Flinch);
                victim.ConditionDuration = spec.ConditionDuration;
                victim.SprintActive = false;
                if (victim.State == MovementState.WallStick) victim.State = MovementState.Airborne;
                // The throw force below replaces this slowed speed instead of adding to it.
                victim.Velocity.X *= 0.2f;  // stagger = travel kill
                victim.Velocity.Z *= 0.2f;
                // A flinching hit with a throw force still shoves the victim away.
                if (spec.ThrowForce > 0f)
                {
                    victim.Velocity.X = hitDir.X * spec.ThrowForce;
                    victim.Velocity.Z = hitDir.Z * spec.ThrowForce;
                }
                break;

            case ConditionType.Stun:
                SetCondition(victim, ConditionType.Stun);
                victim.ConditionDuration = spec.ConditionDuration;
                victim.Velocity = new Vector3(0f, MathF.Min(victim.Velocity.Y, 0f), 0f);
                if (victim.State == MovementState.WallStick) victim.State = MovementState.Airborne;
                CancelAttack(victim);
                break;

            case ConditionType.Thrown:
                SetCondition(victim, ConditionType.Thrown);
                victim.ThrownRecovered = false;
                // The upward push is added to the full horizontal throw, and the old velocity is
                // discarded.
                victim.Velocity = hitDir * spec.ThrowForce + new Vector3(0f, spec.ThrowUpForce, 0f);
                victim.State = MovementState.Airborne;
                victim.StateTime = 0f;
                victim.AirborneFromJump = false;
                victim.WallJumpLock = false;
                CancelAttack(victim);
                break;
        }
    }

    /// <summary>
    /// Counts the death, then restores full HP and SP at the spawn point. Deaths is also what the
    /// ball mode watches to detect a carrier dying.
    /// </summary>
    public static void Respawn(PlayerState p)
    {
        p.Deaths++;
        p.Hp = SimConfig.MaxHp;
        p.Sp = SimConfig.MaxSp;
        p.Position = p.SpawnPosition;
        p.Velocity = Vector3.Zero;
        p.Condition = ConditionType.Normal;
        p.ConditionTime = 0f;
        p.State = MovementState.Grounded;
        p.WallJumpLock = false;
        CancelAttack(p);
    }
}
