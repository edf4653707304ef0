// Ranged.cs — guns + reload for the sim.
namespace GameSim;

using System;
using System.Numerics;

/// <summary>
/// Stateless gun logic that reads and writes a PlayerState's per-gun ammo, reload timer, rail
/// charge and switch lock. It casts hitscan rays against a SimWorld's walls, blocks and player
/// capsules, then applies damage, knockback, flinch and throw to whatever is hit first.
/// </summary>
public static class Ranged
{
    /// <summary>
    /// Seconds. A slot change sets this lock, TickWeaponSwitch counts it down, and TickRanged
    /// treats the shooter as blocked while it is positive.
    /// </summary>
    public const float WeaponSwitchLock = 0.25f;
    /// <summary>
    /// Zones are fractions of PlayerHeight measured up from the target's feet: above 0.87 is a head
    /// hit (x2.5), below 0.28 a leg hit (x0.8), and anything between counts x1. Example: an impact
    /// 1.0 above the feet gives 1.0/1.15 ≈ 0.8696, just under 0.87, so it counts as a body hit.
    /// </summary>
    public const float HeadMult = 2.5f, LegsMult = 0.8f, HeadZoneFrac = 0.87f, LegsZoneFrac = 0.28f;
    /// <summary>
    /// Rays start this far above the shooter's Position instead of at its feet.
    /// </summary>
    public const float MuzzleHeight = 0.85f;
    /// <summary>
    /// These are added to the zone multiplier, not multiplied, when a shot hits the target from
    /// behind. Leg hits get the smaller bonus.
    /// </summary>
    public const float BackBonus = 0.5f, BackBonusLegs = 0.4f;

    /// <summary>
    /// Melee weapons defer to their kit, and unlisted ranged types move at full speed.
    /// </summary>
    public static float MoveMult(WeaponType w) => Melee.IsMelee(w) ? Melee.Kit(w).MoveMult : w switch
    {
        WeaponType.Smg => SmgSpec.MoveMult,
        WeaponType.HandGun => HandGunSpec.MoveMult,
        WeaponType.Revolver => RevolverSpec.MoveMult,
        WeaponType.BurstShotgun => ShotgunSpec.MoveMult,
        WeaponType.RailGun => RailSpec.MoveMult,
        _ => 1f,
    };

    /// <summary>
    /// Each gun has its own field on the player, so a magazine keeps its count across weapon
    /// switches. Non-gun types read as 0.
    /// </summary>
    public static int GetAmmo(PlayerState p, WeaponType w) => w switch
    {
        WeaponType.Smg => p.SmgAmmo,
        WeaponType.HandGun => p.HandGunAmmo,
        WeaponType.Revolver => p.RevolverAmmo,
        WeaponType.BurstShotgun => p.ShotgunAmmo,
        WeaponType.RailGun => p.RailAmmo,
        _ => 0,
    };

    /// <summary>
    /// Melee and unlisted types fall through without writing anything.
    /// </summary>
    static void SetAmmo(PlayerState p, WeaponType w, int v)
    {
        switch (w)
        {
            case WeaponType.Smg: p.SmgAmmo = v; break;
            case WeaponType.HandGun: p.HandGunAmmo = v; break;
            case WeaponType.Revolver: p.RevolverAmmo = v; break;
            case WeaponType.BurstShotgun: p.ShotgunAmmo = v; break;
            case WeaponType.RailGun: p.RailAmmo = v; break;
        }
    }

    /// <summary>
    /// Returns 0 for non-guns, so the "GetAmmo &lt; MagSize" reload checks are false for them.
    /// </summary>
    public static int MagSize(WeaponType w) => w switch
    {
        WeaponType.Smg => SmgSpec.MagSize,
        WeaponType.HandGun => HandGunSpec.MagSize,
        WeaponType.Revolver => RevolverSpec.MagSize,
        WeaponType.BurstShotgun => ShotgunSpec.MagSize,
        WeaponType.RailGun => RailSpec.MagSize,
        _ => 0,
    };

    /// <summary>
    /// Unlisted types fall back to 2 seconds.
    /// </summary>
    public static float ReloadTime(WeaponType w) => w switch
    {
        WeaponType.Smg => SmgSpec.ReloadTime,
        WeaponType.HandGun => HandGunSpec.ReloadTime,
        WeaponType.Revolver => RevolverSpec.ReloadTime,
        WeaponType.BurstShotgun => ShotgunSpec.ReloadTime,
        WeaponType.RailGun => RailSpec.ReloadTime,
        _ => 2f,
    };

    /// <summary>
    /// This also cancels any reload in progress and drops rail charge, so no stale timer can later
    /// overwrite the refilled magazines.
    /// </summary>
    public static void RefillAll(PlayerState p)
    {
        p.SmgAmmo = SmgSpec.MagSize;
        p.HandGunAmmo = HandGunSpec.MagSize;
        p.RevolverAmmo = RevolverSpec.MagSize;
        p.ShotgunAmmo = ShotgunSpec.MagSize;
        p.RailAmmo = RailSpec.MagSize;
        p.ReloadTimer = 0f;
        p.RailCharge = 0f; p.RailCharging = false;
    }

    // 1/2/3 slot switching. Blocked while busy.
    public static void TickWeaponSwitch(PlayerState p, in InputCommand input)
    {
        // The lock counts down every tick whatever the input. It is not checked in this method, so
        // it only gates firing.
        if (p.WeaponSwitchLock > 0f) p.WeaponSwitchLock -= SimConfig.Dt;
        // Only one slot press is honoured per tick, with Slot1 taking priority over Slot2, and
        // Slot2 over Slot3.
        int want = -1;
        if (input.WasPressed(Buttons.Slot1)) want = 0;
        else if (input.WasPressed(Buttons.Slot2)) want = 1;
        else if (input.WasPressed(Buttons.Slot3)) want = 2;
        // Pressing the active slot does nothing, so it neither restarts the lock nor cancels a
        // reload. Slots past the loadout length are also ignored.
        if (want < 0 || want >= p.Loadout.Length || want == p.ActiveSlot) return;
        // Flinch is not in this list, so a flinching player can still switch weapons.
        if (p.Condition is ConditionType.Stun or ConditionType.Knockdown
            or ConditionType.Thrown or ConditionType.GettingUp) return;
        if (p.State == MovementState.WallStick) return;

        // A switch cancels a reload in progress without refilling, clears rail charge and cancels
        // the current attack.
        p.ActiveSlot = want;
        p.WeaponSwitchLock = WeaponSwitchLock;
        p.ReloadTimer = 0f;
        p.RailCharge = 0f; p.RailCharging = false;
        Combat.CancelAttack(p);
    }

    // Reload is manual (R) and refills the magazine once the timer runs out.
    public static void TickReload(PlayerState p, in InputCommand input)
    {
        var w = p.ActiveWeapon;
        // Melee weapons have no magazine, so none of the rest applies to them.
        if (Melee.IsMelee(w)) return;

        // Every ranged tick through this method discards rail charge, so a charge cannot build
        // while it is used.
        p.RailCharging = false; p.RailCharge = 0f;

        // The magazine refills in one step on the tick the timer crosses zero. For example, a 1.5
        // s reload at Dt = 1/60 completes on the 90th tick.
        if (p.ReloadTimer > 0f)
        {
            p.ReloadTimer -= SimConfig.Dt;
            if (p.ReloadTimer <= 0f) SetAmmo(p, w, MagSize(w));
            return;
        }

        // Pressing reload with a full magazine does nothing.
        if (input.WasPressed(Buttons.Reload) && GetAmmo(p, w) < MagSize(w))
            p.ReloadTimer = ReloadTime(w);
    }

    /// <summary>
    /// Per-tick gun handling. A running reload or a new reload request uses up the tick. Otherwise
    /// the rail gun goes to TickRail, and other guns fire if trigger, ammo and fire-rate checks all
    /// pass.
    /// </summary>
    public static void TickRanged(SimWorld world, PlayerState p, in InputCommand input)
    {
        var w = p.ActiveWeapon;

        // Only the charging flag is cleared here; the stored RailCharge value is left as it is.
        if (p.ReloadTimer > 0f)
        {
            p.RailCharging = false;
            p.ReloadTimer -= SimConfig.Dt;
            if (p.ReloadTimer <= 0f) SetAmmo(p, w, MagSize(w));
            return;
        }

        // A reload request takes priority over firing on the same tick.
        if (input.WasPressed(Buttons.Reload) && GetAmmo(p, w) < MagSize(w))
        {
            p.ReloadTimer = ReloadTime(w);
            return;
        }

        // The rail gun still receives this flag instead of returning early, so TickRail can end a
        // charge without firing.
        bool blocked = p.WeaponSwitchLock > 0f
                       || p.Condition is not (ConditionType.Normal or ConditionType.Flinch)
                       || p.State is MovementState.Dodging or MovementState.WallStick;

        if (w == WeaponType.RailGun) { TickRail(world, p, input, blocked); return; }

        // Any non-rail tick clears the charging flag left over from the rail gun.
        p.RailCharging = false;
        if (blocked) return;
        // semi-auto guns fire per press, the SMG while held
        if (w is WeaponType.HandGun or WeaponType.Revolver or WeaponType.BurstShotgun ? !input.WasPressed(Buttons.Attack) : !input.IsHeld(Buttons.Attack)) return;

        // Pulling the trigger on an empty gun starts the reload instead of firing.
        if (GetAmmo(p, w) <= 0)
        {
            p.ReloadTimer = ReloadTime(w);
            return;
        }

        // The minimum number of ticks between shots. The rail gun has already returned, so the
        // default arm serves the shotgun.
        int interval = w switch
        {
            WeaponType.Smg => SmgSpec.RofTicks,
            WeaponType.HandGun => HandGunSpec.RofTicks,
            WeaponType.Revolver => RevolverSpec.RofTicks,
            _ => ShotgunSpec.RofTicks,
        };
        // Example: with interval 6 and LastShotTick 100, ticks 101 to 105 are rejected and tick
        // 106 fires. A held SMG trigger therefore fires once per interval.
        if (world.Tick - p.LastShotTick < interval) return;
        p.LastShotTick = world.Tick;
        // One round is spent per shot, even for guns that fire several pellets.
        SetAmmo(p, w, GetAmmo(p, w) - 1);

        Vector3 baseAim = AimOf(p, input);
        switch (w)
        {
            case WeaponType.Smg:
                {
                    // The SMG follows a fixed spread pattern indexed by a running shot counter,
                    // which wraps with modulo. ShotIndex is never reset in this class.
                    var (yaw, pitch) = SmgSpec.Spread[p.ShotIndex % SmgSpec.Spread.Length];
                    p.ShotIndex++;
                    FirePellet(world, p, baseAim, yaw, pitch, SmgSpec.Damage, SmgSpec.Range, 0f, true, false, 0.08f);
                    break;
                }
            case WeaponType.HandGun:
                FirePellet(world, p, baseAim, 0f, 0f, HandGunSpec.Damage, HandGunSpec.Range, 0f, true, false, 0.12f);
                break;
            case WeaponType.Revolver:
                // Pellet 0 is the tracer and carries no knockback; every later pellet pushes the
                // target.
                for (int i = 0; i < RevolverSpec.Pellets.Length; i++)
                {
                    var (yaw, pitch) = RevolverSpec.Pellets[i];
                    FirePellet(world, p, baseAim, yaw, pitch, RevolverSpec.DamagePerPellet, RevolverSpec.Range,
                        i > 0 ? RevolverSpec.KnockbackForce : 0f, i == 0, false, 0.18f);
                }
                break;
            case WeaponType.BurstShotgun:
                // Shotgun damage falls off from 5 units out, down to 30% at full range. Every
                // pellet pushes, but only pellet 0 records the tracer.
                for (int i = 0; i < ShotgunSpec.Pellets.Length; i++)
                {
                    var (yaw, pitch) = ShotgunSpec.Pellets[i];
                    FirePellet(world, p, baseAim, yaw, pitch, ShotgunSpec.DamagePerPellet, ShotgunSpec.Range,
                        ShotgunSpec.KnockbackForce, i == 0, false,
                        0.25f, 5f, 0.3f);
                }
                break;
        }

        // A shot that empties the magazine starts the reload automatically.
        if (GetAmmo(p, w) == 0) p.ReloadTimer = ReloadTime(w);
    }

    static void TickRail(SimWorld world, PlayerState p, in InputCommand input, bool blocked)
    {
        // hold to charge; release for the actual shot
        if (input.IsHeld(Buttons.Attack) && !blocked && p.RailAmmo > 0)
        {
            // Charge fills linearly over ChargeTime seconds and caps at 1. Holding while blocked
            // or out of ammo falls through to the release branch.
            p.RailCharging = true;
            p.RailCharge = MathF.Min(1f, p.RailCharge + SimConfig.Dt / RailSpec.ChargeTime);
            return;
        }
        // A release fires only if a charge was under way, it passed 5%, and the shooter is not
        // blocked now. Otherwise the charge is simply discarded below.
        if (p.RailCharging && p.RailCharge > 0.05f && !blocked)
        {
            p.LastShotTick = world.Tick;
            p.RailAmmo--;
            // Damage interpolates linearly with charge. If DamageMin were 20 and DamageMax 80, a
            // half charge would deal 20 + 60 * 0.5 = 50 before zone multipliers.
            float railDmg = RailSpec.DamageMin + (RailSpec.DamageMax - RailSpec.DamageMin) * p.RailCharge;
            Vector3 aim = AimOf(p, input);
            // A charge at or above the threshold also throws a surviving target.
            bool throwOnHit = p.RailCharge >= RailSpec.FullChargeThreshold;
            FirePellet(world, p, aim, 0f, 0f, railDmg, RailSpec.Range, 0f, true, throwOnHit, 0.35f);
            if (p.RailAmmo == 0) p.ReloadTimer = ReloadTime(WeaponType.RailGun);
        }
        // Every path that reaches this line ends the charge, whether it fired or not.
        p.RailCharging = false; p.RailCharge = 0f;
    }

    static Vector3 AimOf(PlayerState p, in InputCommand input)
    {
        Vector3 aim = new(input.AimX, input.AimY, input.AimZ);
        // An aim vector with squared length under 0.001 falls back to the horizontal facing
        // direction, where yaw 0 points along +Z.
        if (aim.LengthSquared() < 1e-3f) aim = new Vector3(MathF.Sin(p.FacingYaw), 0, MathF.Cos(p.FacingYaw));
        return Vector3.Normalize(aim);
    }

    /// <summary>
    /// Casts one hitscan ray and resolves its first hit. Walls shorten the range, the nearest block
    /// shortens it further, and then the nearest other player within that distance takes the hit. A
    /// block is damaged only when no player is hit. With the default minDmgFrac of 1 there is no
    /// falloff.
    /// </summary>
    static void FirePellet(SimWorld world, PlayerState p, Vector3 baseAim, float yawOff, float pitchOff,
                           float damage, float range, float knockback, bool isTracerPellet,
                           bool throwOnHit = false, float stagDur = 0f,
                           float falloffStart = 0f, float minDmgFrac = 1f)
    {
        Vector3 aim = ApplySpread(baseAim, yawOff, pitchOff);
        Vector3 origin = p.Position + new Vector3(0, MuzzleHeight, 0);
        // Knockback is horizontal only, along the pellet's flattened aim, and is added to the
        // target's velocity. A force of zero or less does nothing.
        void ApplyKnockback(PlayerState target)
        {
            if (knockback <= 0f) return;
            var push = Vector3.Normalize(new Vector3(aim.X, 0, aim.Z));
            target.Velocity.X += push.X * knockback;
            target.Velocity.Z += push.Z * knockback;
        }

        float wallT = range;
        foreach (var w in world.Walls)
            if (w.IntersectRay(origin, aim, wallT, out float t))
            { wallT = MathF.Min(wallT, t); }

        BlockWall? hitBlock = null;
        // Each block hit within the current limit replaces the previous one and shrinks the limit,
        // so the last block accepted is the nearest.
        foreach (var b in world.Blocks)
            if (b.Box.IntersectRay(origin, aim, wallT, out float bt))
            { wallT = bt; hitBlock = b; }

        PlayerState? hitPlayer = null;
        // Players are tested only up to the nearest wall or block, so cover stops the shot. The
        // shooter is skipped.
        float playerT = wallT;
        foreach (var (id, other) in world.Players)
        {
            if (id == p.Id) continue;
            if (RayVsPlayer(origin, aim, playerT, other, out float pt)) { playerT = pt; hitPlayer = other; }
        }

        // This is the point on the player hit, or the wall, block or max-range point when no
        // player is hit, because playerT starts at wallT.
        Vector3 pelletEnd = origin + aim * playerT;

        // Only the tracer pellet records the shot line, so a multi-pellet shot draws one line.
        if (isTracerPellet)
        {
            p.LastShotFrom = origin;
            p.LastShotHit = pelletEnd;
        }

        if (hitPlayer == null)
        {
            if (hitBlock != null) hitBlock.Hp -= damage;
            return;
        }
        // Where PvP is not allowed, the hit player absorbs the pellet with no effect, and the
        // block behind is not damaged either.
        if (!world.PvpAllowed(p.Position, hitPlayer.Position)) return;

        {
            // The impact height as a fraction of body height, measured from the target's feet.
            float h = (pelletEnd.Y - hitPlayer.Position.Y) / SimConfig.PlayerHeight;
            float mult = h > HeadZoneFrac ? HeadMult : h < LegsZoneFrac ? LegsMult : 1f;

            var localAim = new Vector3(aim.X, 0, aim.Z);
            localAim = Vector3.Normalize(localAim);
            var targetForward = new Vector3(MathF.Sin(hitPlayer.FacingYaw), 0, MathF.Cos(hitPlayer.FacingYaw));
            // A dot above 0.3 means the shot travels the way the target faces, so it hits from
            // behind. Example: a body hit from behind gives 1 + 0.5 = 1.5, and a head hit gives
            // 2.5 + 0.5 = 3.0.
            if (Vector3.Dot(targetForward, localAim) > 0.3f)
                mult += h < LegsZoneFrac ? BackBonusLegs : BackBonus;

            // shield skill: a hit from the front costs a flat SP instead
            if (hitPlayer.SkillActive && hitPlayer.EquippedSkill == SkillType.Shield && Vector3.Dot(targetForward, -localAim) > 0.15f)
            {
                // SP is clamped at zero. The pellet ends here, with no HP loss, knockback, throw
                // or flinch.
                hitPlayer.Sp = MathF.Max(0f, hitPlayer.Sp - Skills.ShieldBlockExtraSp);
                hitPlayer.SpentSpThisTick = true;
                hitPlayer.ShieldBlockTick = world.Tick;
                return;
            }

            float dmgFrac = 1f;
            if (hitPlayer.SkillActive && hitPlayer.EquippedSkill == SkillType.Metallic)
            {
                // Metallic reduces the incoming damage and reflects part of it onto the shooter.
                // The reflected amount includes the zone multiplier but is computed before range
                // falloff, and the shooter may respawn before the target takes damage.
                dmgFrac = Skills.MetalDamageMult;
                float self = damage * mult * dmgFrac * Skills.MetalReflectFrac;
                p.Hp -= self; p.LastDamageTaken = self;
                p.LastHitByPlayerId = hitPlayer.Id; p.LastHitDir = -localAim;
                if (p.Hp <= 0f) Combat.Respawn(p);
            }

            // The damage fraction falls linearly from 1 at falloffStart to minDmgFrac at range. If
            // range were 15, a shotgun hit at 10 units gives t = 0.5 and a fraction of 1 + (0.3 -
            // 1) * 0.5 = 0.65.
            if (minDmgFrac < 1f && range > falloffStart)
                dmgFrac *= 1f + (minDmgFrac - 1f) * Math.Clamp((playerT - falloffStart) / (range - falloffStart), 0f, 1f);
            float dealt = damage * mult * dmgFrac;
            // HP may go negative here; the respawn check comes at the end.
            hitPlayer.Hp -= dealt;
            hitPlayer.LastDamageTaken = dealt;

            // Taking a hit ends the Flying skill and drains SP, clamped at zero.
            if (hitPlayer.SkillActive && hitPlayer.EquippedSkill == SkillType.Flying)
            { hitPlayer.SkillActive = false; hitPlayer.Sp = MathF.Max(0f, hitPlayer.Sp - Skills.FlyHitSpDrain); hitPlayer.SpentSpThisTick = true; }
            hitPlayer.LastHitByPlayerId = p.Id;
            hitPlayer.LastHitDir = localAim;
            ApplyKnockback(hitPlayer);
            // A dead target is not thrown. The Thrown condition set here is neither Normal nor
            // Flinch, so the flinch step below skips a thrown target.
            if (throwOnHit && hitPlayer.Hp > 0f)
            {
                hitPlayer.Condition = ConditionType.Thrown;
                hitPlayer.ConditionTime = 0f; hitPlayer.ThrownRecovered = false;
                hitPlayer.Velocity = localAim * RailSpec.ThrowForce + new Vector3(0, RailSpec.ThrowUpForce, 0);
                hitPlayer.State = MovementState.Airborne;
                hitPlayer.AirborneFromJump = false;
                hitPlayer.WallJumpLock = false;
                Combat.CancelAttack(hitPlayer);
            }

            // surviving targets flinch
            if (stagDur > 0f && hitPlayer.Hp > 0f
                && hitPlayer.Condition is ConditionType.Normal or ConditionType.Flinch)
            {
                // Each hit restarts the flinch at zero with this pellet's duration and stops
                // sprinting.
                hitPlayer.Condition = ConditionType.Flinch;
                hitPlayer.ConditionTime = 0f;
                hitPlayer.ConditionDuration = stagDur;
                hitPlayer.SprintActive = false;
            }

            if (hitPlayer.Hp <= 0f) Combat.Respawn(hitPlayer);
        }
    }

    // yaw rotates about world up; pitch rotates about the view-perpendicular so it
    // always reads as vertical bullet spread regardless of aim pitch.
    static Vector3 ApplySpread(Vector3 dir, float yawOff, float pitchOff)
    {
        float cy = MathF.Cos(yawOff), sy = MathF.Sin(yawOff);
        dir = new Vector3(dir.X * cy + dir.Z * sy, dir.Y, -dir.X * sy + dir.Z * cy);

        var right = Vector3.Normalize(Vector3.Cross(dir, Vector3.UnitY));
        if (float.IsNaN(right.X)) right = Vector3.UnitX; // aiming straight up/down
        // Cross(right, dir) points upward relative to dir, so a positive pitchOff raises the shot.
        // The nudge is added, then the result is renormalized, so small offsets act roughly as
        // radians.
        return Vector3.Normalize(dir + Vector3.Cross(right, dir) * pitchOff);
    }

    /// <summary>
    /// The target is a vertical capsule: a segment from radius to height minus radius above the
    /// feet, widened by PlayerRadius. A hit is reported when the ray's closest approach to that
    /// segment is within the radius. The returned t is the ray distance at that closest approach,
    /// not where the ray enters the capsule.
    /// </summary>
    internal static bool RayVsPlayer(Vector3 origin, Vector3 dir, float maxT,
                                     PlayerState target, out float t)
    {
        t = 0f;
        const float radius = SimConfig.PlayerRadius;
        var a = target.Position + new Vector3(0f, radius, 0f);
        var b = target.Position + new Vector3(0f, SimConfig.PlayerHeight - radius, 0f);
        var d = dir;
        var e = b - a;
        var o = origin - a;

        float aa = Vector3.Dot(d, d), ee = Vector3.Dot(d, e), ff = Vector3.Dot(e, e);
        float bb = Vector3.Dot(d, o), cc = Vector3.Dot(e, o);
        float denom = aa * ff - ee * ee;
        float s, u;
        // When the ray and segment are nearly parallel, the method picks the segment's bottom end
        // and projects it onto the ray.
        if (denom < 1e-6f) { s = 0f; u = -bb / aa; }
        else
        {
            // This is the closest-point solution between two lines, with the segment parameter
            // clamped to [0, 1]. The ray parameter u is then recomputed from the clamped s.
            s = Math.Clamp((ee * bb - aa * cc) / -denom, 0f, 1f);
            u = (ee * s - bb) / aa;
        }
        // A closest point behind the origin or beyond maxT is a miss, which is how nearer walls
        // and players block the shot.
        if (u < 0f || u > maxT) return false;

        var rayPt = origin + d * u;
        var segPt = a + e * s;
        if (Vector3.DistanceSquared(rayPt, segPt) > radius * radius) return false;

        t = u;
        return true;
    }
}
