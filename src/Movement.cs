/*
 * Advances one player by one fixed tick of SimConfig.Dt through a set pipeline: record presses,
 * update sprint and facing, set horizontal velocity, spend a buffered dodge or jump, apply
 * gravity, integrate, then collide with the world's solid boxes. Each stage reads flags that
 * earlier stages, or the previous tick, left on PlayerState. Collide writes TouchingWall,
 * WallNormal, SupportY and the pre-collision velocity, and the next tick's wall stick and dodge
 * exit read them.
 */
using System.Numerics;

namespace GameSim;

public static class Movement
{
    public static void Step(SimWorld world, PlayerState p, in InputCommand input)
    {
        // AnchorPhase 1 zeroes velocity and returns before StateTime advances or SP regenerates.
        // World ticks still age buffered presses during this time.
        if (p.AnchorPhase == 1)
        {
            p.Velocity = Vector3.Zero;
            return;
        }
        p.StateTime += SimConfig.Dt;
        // A wall stick ends by itself after WallStickDuration. The launch runs before
        // BufferInputs, so a jump pressed on this same tick is buffered again after LaunchWallJump
        // clears the old one.
        if (p.State == MovementState.WallStick && p.StateTime >= SimConfig.WallStickDuration)
            LaunchWallJump(p);

        BufferInputs(world, p, input);
        UpdateSprint(p, input);
        UpdateFacing(p, input);
        ApplyLocomotion(p, input);
        ConsumeBufferedActions(world, p, input);
        ApplyGravity(p);
        // This runs after locomotion and buffered dodges have set velocity, so nothing this tick
        // moves a bound player sideways. Vertical velocity still integrates.
        if (world.Tick < p.BoundUntilTick) { p.Velocity.X = 0; p.Velocity.Z = 0; }  // bound in place
        Integrate(p);
        Collide(world, p);
        p.RegenSp();
    }

    /// <summary>
    /// Reflects the facing off the wall when it points into the wall, then tilts it outward until
    /// its outward component reaches WallJumpMinExitDot. For example, a reflected direction with a
    /// normal dot of 0 and a minimum of 0.5 keeps its sideways direction and leaves at a dot of
    /// exactly 0.5.
    /// </summary>
    static void LaunchWallJump(PlayerState p)
    {
        var current = new Vector3(MathF.Sin(p.FacingYaw), 0, MathF.Cos(p.FacingYaw));
        var dir = Vector3.Dot(current, p.WallNormal) < 0
            ? Vector3.Reflect(current, p.WallNormal)
            : current;
        float normal = Vector3.Dot(dir, p.WallNormal);
        float minNormal = SimConfig.WallJumpMinExitDot;
        if (normal < minNormal)
        {
            // The tangent part is renormalized and scaled by sqrt(1 - m²), so adding m times the
            // normal gives a unit vector whose normal component is exactly m.
            dir = Vector3.Normalize(dir - p.WallNormal * normal) * MathF.Sqrt(1f - minNormal * minNormal)
                + p.WallNormal * minNormal;
        }

        // Arrival momentum is kept when it beats the configured speed: arriving at 9 with
        // WallJumpOutSpeed 6 leaves at 9, and arriving at 3 leaves at 6.
        float speed = MathF.Max(p.WallStickArrivalSpeed, SimConfig.WallJumpOutSpeed);
        p.Velocity.X = dir.X * speed;
        p.Velocity.Z = dir.Z * speed;
        p.Velocity.Y = SimConfig.WallJumpUpVelocity;
        p.FacingYaw = MathF.Atan2(dir.X, dir.Z);
        p.State = MovementState.Airborne;
        p.StateTime = 0;
        // Blocks facing changes and non-sprint air control until landing, a dodge or an air-dash
        // start clears it.
        p.WallJumpLock = true;
        // Drops jumps pressed during the stick, which would otherwise still be fresh and could
        // start a new stick right after launch.
        p.JumpBufferedAtTick = -1;
    }

    /// <summary>
    /// Stores the tick of each press instead of acting on it. The dodge direction is fixed at press
    /// time, in this order: an explicit dodge direction, then move input, then the heading when
    /// horizontal speed exceeds 0.1, and finally +X.
    /// </summary>
    static void BufferInputs(SimWorld world, PlayerState p, in InputCommand input)
    {
        if (input.WasPressed(Buttons.Jump))
            p.JumpBufferedAtTick = world.Tick;

        if (input.WasPressed(Buttons.Dodge))
        {
            p.DodgeBufferedAtTick = world.Tick;
            if (input.HasDodgeDir)
            {
                p.DodgeDirX = input.DodgeDirX;
                p.DodgeDirZ = input.DodgeDirZ;
            }
            else if (input.HasMove)
            {
                p.DodgeDirX = input.MoveX;
                p.DodgeDirZ = input.MoveZ;
            }
            else if (p.Velocity.X * p.Velocity.X + p.Velocity.Z * p.Velocity.Z > 0.01f)
            {
                var vel = Vector3.Normalize(new Vector3(p.Velocity.X, 0, p.Velocity.Z));
                p.DodgeDirX = vel.X;
                p.DodgeDirZ = vel.Z;
            }
            else
            {
                p.DodgeDirX = 1;    // neutral dodge
                p.DodgeDirZ = 0;
            }
        }
    }

    /// <summary>
    /// A value of -1 marks an empty buffer. If InputBufferTicks were 6, a press at tick 100 would
    /// stay usable through tick 106 inclusive.
    /// </summary>
    static bool BufferFresh(SimWorld world, int bufferedAt)
        => bufferedAt >= 0 && world.Tick - bufferedAt <= SimConfig.InputBufferTicks;

    static void UpdateSprint(PlayerState p, in InputCommand input)
    {
        bool wasSprinting = p.SprintActive;
        bool heldNow = input.IsHeld(Buttons.Sprint);
        bool wantsSprint = heldNow && input.HasMove;
        // Sprint held through takeoff does not start in the air. It must be released and pressed
        // again while airborne, which triggers the burst below.
        if (!wasSprinting && p.State == MovementState.Airborne && p.PrevSprintHeld)
            wantsSprint = false;

        // Starting a sprint needs more than 5 SP, while continuing needs only more than 0, so
        // sprint does not toggle around a single threshold.
        float enterSp = wasSprinting ? 0 : 5f;
        p.SprintActive = wantsSprint
            && p.Sp > enterSp
            && p.State != MovementState.Dodging
            && p.State != MovementState.WallStick
            && p.Condition == ConditionType.Normal;

        if (p.SprintActive)
        {
            p.DrainSp(SimConfig.SprintDrainPerSec);
            // Runs only on the tick sprint begins in the air. Speed becomes the larger of the
            // current speed and SprintSpeed × AirDashBurst, so with 8 and 1.5 a slow player leaves
            // at 12. It also clears WallJumpLock.
            if (!wasSprinting && p.State == MovementState.Airborne && input.HasMove && SimConfig.AirDashBurst > 0)
            {
                var dir = Vector3.Normalize(new Vector3(input.MoveX, 0, input.MoveZ));
                float burst = MathF.Max(new Vector3(p.Velocity.X, 0, p.Velocity.Z).Length(), SimConfig.SprintSpeed * SimConfig.AirDashBurst);
                p.Velocity.X = dir.X * burst;
                p.Velocity.Z = dir.Z * burst;
                p.FacingYaw = MathF.Atan2(dir.X, dir.Z);
                p.WallJumpLock = false;
            }
        }

        p.PrevSprintHeld = heldNow;
    }

    /// <summary>
    /// Aim input wins while sprinting, attacking, guarding or holding Skill with no skill equipped;
    /// otherwise move input sets the target.
    /// </summary>
    static void UpdateFacing(PlayerState p, in InputCommand input)
    {
        if (p.State == MovementState.Dodging || p.State == MovementState.WallStick) return;
        if (p.State == MovementState.Airborne && p.WallJumpLock) return;
        float? target = null;
        if ((p.SprintActive || input.IsHeld(Buttons.Attack) || p.AttackPhase != AttackPhase.None ||
             p.GuardActive || (p.EquippedSkill == SkillType.None && input.IsHeld(Buttons.Skill))) && input.HasAim)
        {
            target = MathF.Atan2(input.AimX, input.AimZ);
        }
        else if (input.HasMove)
        {
            target = MathF.Atan2(input.MoveX, input.MoveZ);
        }
        if (target is { } t)
        {
            // Wrapping takes the short way round: facing 170° with a target of -170° gives -340°,
            // which wraps to +20°, and the turn is then capped at TurnSpeedRadPerSec × Dt.
            float diff = WrapAngle(t - p.FacingYaw);
            float maxStep = SimConfig.TurnSpeedRadPerSec * SimConfig.Dt;
            p.FacingYaw = WrapAngle(p.FacingYaw + Math.Clamp(diff, -maxStep, maxStep));
        }
    }

    static float WrapAngle(float a)
    {
        while (a > MathF.PI) a -= MathF.PI * 2;
        while (a < -MathF.PI) a += MathF.PI * 2;
        return a;
    }

    /// <summary>
    /// Derives attack-driven modes from the current attack and the weapon kit, then sets horizontal
    /// velocity per state. Any condition other than Normal ignores move input: such a player gets
    /// friction on the ground and no air control.
    /// </summary>
    static void ApplyLocomotion(PlayerState p, in InputCommand input)
    {
        bool free = p.Condition == ConditionType.Normal;
        bool lunging = ((p.CurrentAttack == AttackKind.Dash && Melee.Kit(p.ActiveWeapon).DashIsLunge) ||
                        (p.CurrentAttack == AttackKind.Strong && Melee.Kit(p.ActiveWeapon).StrongLunges)) &&
                       p.AttackPhase is AttackPhase.Windup or AttackPhase.Active;
        bool planted = (p.CurrentAttack == AttackKind.Weak && p.AttackPhase != AttackPhase.None)
                       || (p.SkillActive && p.EquippedSkill == SkillType.Metallic);
        bool slow = p.CurrentAttack == AttackKind.Dash && !Melee.Kit(p.ActiveWeapon).DashIsLunge && p.AttackPhase != AttackPhase.None;
        bool hopDive = p.CurrentAttack == AttackKind.JumpAttack && p.AttackPhase == AttackPhase.Windup;
        float atkMove = p.CurrentAttack == AttackKind.Strong && p.AttackPhase != AttackPhase.None ? SimConfig.StrongAttackMoveMult : 1f;

        switch (p.State)
        {
            case MovementState.Grounded:
                if (lunging) break;             // lunge windup/active owns your velocity
                if (planted) ApplyFriction(p, SimConfig.GroundFriction);
                else
                {
                    // Multipliers stack: a guarding player in a non-lunge dash attack moves at 0.5
                    // × 0.75 = 0.375 of base speed, before the strong-attack, weapon and rail
                    // factors apply.
                    float speed = (p.SprintActive ? SimConfig.SprintSpeed : SimConfig.RunSpeed) * atkMove * Ranged.MoveMult(p.ActiveWeapon)
                                   * (p.GuardActive ? 0.5f : 1f)
                                   * (slow ? 0.75f : 1f)
                                   * (p.RailCharging ? RailSpec.ChargingMoveMult : 1f);
                    if (input.HasMove && free)
                        AccelerateHorizontal(p, new Vector3(input.MoveX, 0, input.MoveZ), speed, SimConfig.GroundAccel);
                    else ApplyFriction(p, SimConfig.GroundFriction);
                }
                break;
            case MovementState.Airborne:
                if (hopDive) break;
                if (input.HasMove && free)
                {
                    if (p.SprintActive)
                        AirAccelerate(p, new Vector3(input.MoveX, 0, input.MoveZ), SimConfig.SprintSpeed, SimConfig.AirAccel);
                    else if (!p.WallJumpLock)
                        AirAccelerate(p, new Vector3(input.MoveX, 0, input.MoveZ), SimConfig.RunSpeed, SimConfig.AirAccel);
                }
                break;
            case MovementState.Dodging:
                // Velocity is overwritten on every dodging tick. On exit, OnGround picks the next
                // state, and speed is capped at RunSpeed so the dodge speed does not carry over.
                p.Velocity.X = p.DodgeDirX * SimConfig.DodgeSpeed;
                p.Velocity.Z = p.DodgeDirZ * SimConfig.DodgeSpeed;
                if (p.StateTime >= SimConfig.DodgeDuration)
                {
                    p.State = OnGround(p) ? MovementState.Grounded : MovementState.Airborne;
                    ClampHorizontal(p, SimConfig.RunSpeed);
                }
                break;
        }
    }

    /// <summary>
    /// Moves horizontal velocity toward wishDir × targetSpeed by at most accel × Dt, braking as
    /// well as accelerating. The length of wishDir scales the target, so a stick at length 0.5 aims
    /// for half speed.
    /// </summary>
    static void AccelerateHorizontal(PlayerState p, Vector3 wishDir, float targetSpeed, float accel)
    {
        var current = new Vector3(p.Velocity.X, 0, p.Velocity.Z);
        var delta = wishDir * targetSpeed - current;
        float max = accel * SimConfig.Dt;
        if (delta.Length() > max) delta = Vector3.Normalize(delta) * max;
        p.Velocity.X += delta.X;
        p.Velocity.Z += delta.Z;
    }

    static void AirAccelerate(PlayerState p, Vector3 wishDir, float targetSpeed, float accel)
    {
        // Source-style air control: only add speed along the wish direction,
        // up to the target speed.
        var vel = new Vector3(p.Velocity.X, 0, p.Velocity.Z);
        // Moving at 10 along the wish direction with a target of 6 gives addSpeed -4 and no
        // change, so air-dash and wall-jump speed survive.
        float currentAlongWish = Vector3.Dot(vel, wishDir);
        float addSpeed = targetSpeed - currentAlongWish;
        if (addSpeed <= 0) return;
        float maxAddAccel = accel * SimConfig.Dt;
        float applied = MathF.Min(maxAddAccel, addSpeed);
        p.Velocity.X += wishDir.X * applied;
        p.Velocity.Z += wishDir.Z * applied;
    }

    static void ClampHorizontal(PlayerState p, float maxSpeed)
    {
        var h = new Vector3(p.Velocity.X, 0, p.Velocity.Z);
        float len = h.Length();
        if (len > maxSpeed && len >= 0.01f)
        {
            float scale = maxSpeed / len;
            p.Velocity.X *= scale;
            p.Velocity.Z *= scale;
        }
    }

    /// <summary>
    /// Deceleration is linear: speed 5 with a drop of 1 scales by 0.8 to 4. Max(0, …) stops at zero
    /// instead of reversing direction.
    /// </summary>
    static void ApplyFriction(PlayerState p, float friction)
    {
        var h = new Vector3(p.Velocity.X, 0, p.Velocity.Z);
        float speed = h.Length();
        if (speed < 0.01f)
        {
            p.Velocity.X = 0;
            p.Velocity.Z = 0;
            return;
        }

        float drop = friction * SimConfig.Dt;
        float scale = MathF.Max(0, speed - drop) / speed;
        p.Velocity.X *= scale;
        p.Velocity.Z *= scale;
    }

    /// <summary>
    /// A fresh dodge press outranks a jump. Once the dodge branch is entered, no jump is processed
    /// this tick. Depending on the condition, the same button dodges, escapes a stun, recovers from
    /// a throw or gets up from a knockdown.
    /// </summary>
    static void ConsumeBufferedActions(SimWorld world, PlayerState p, in InputCommand input)
    {
        // The cooldown is the dodge length rounded up to whole ticks: 0.3 s at Dt 0.125 gives 2.4,
        // so 3 ticks must pass since LastDodgeStartTick.
        int minTicksSinceDodgeWasIssued = (int)MathF.Ceiling(SimConfig.DodgeDuration / SimConfig.Dt);
        bool dodgeCooledDown = world.Tick - p.LastDodgeStartTick >= minTicksSinceDodgeWasIssued;
        if (BufferFresh(world, p.DodgeBufferedAtTick) && p.State != MovementState.Dodging && dodgeCooledDown)
        {
            switch (p.Condition)
            {
                case ConditionType.Normal:
                case ConditionType.Flinch:
                    if (p.TrySpendSp(SimConfig.DodgeCost))
                    {
                        p.State = MovementState.Dodging;
                        p.StateTime = 0;
                        p.LastDodgeStartTick = world.Tick;
                        p.WallJumpLock = false;
                        p.Condition = ConditionType.Normal;     // a dodge ends a flinch
                        p.ConditionTime = 0;
                        Combat.CancelAttack(p);                 // dodging ends the current attack
                        if (input.HasAim) p.FacingYaw = MathF.Atan2(input.AimX, input.AimZ);
                    }
                    break;
                case ConditionType.Stun:
                    // Stun escape is gated on FaintMinSp but charges FaintCost, with SP floored at
                    // 0.
                    if (p.Sp >= SimConfig.FaintMinSp)
                    {
                        p.Sp = MathF.Max(0, p.Sp - SimConfig.FaintCost);
                        p.SpentSpThisTick = true;
                        p.Condition = ConditionType.Normal;
                        p.ConditionTime = 0;
                        p.State = MovementState.Dodging;
                        p.StateTime = 0;
                        p.LastDodgeStartTick = world.Tick;
                    }
                    break;
                case ConditionType.Thrown:
                    if (p.TrySpendSp(SimConfig.DodgeCost)) p.ThrownRecovered = true;
                    break;
                case ConditionType.Knockdown:
                    if (p.TrySpendSp(SimConfig.DodgeCost))
                    {
                        p.Condition = ConditionType.Normal;
                        p.ConditionTime = 0;
                        p.State = MovementState.Dodging;
                        p.StateTime = 0;
                        p.LastDodgeStartTick = world.Tick;
                    }
                    break;
            }
            // The press is consumed even when SP was short, so a failed dodge is not retried on
            // later ticks.
            p.DodgeBufferedAtTick = -1;
            return;          // one action per frame
        }

        // A press that fails these checks is not cleared, so it can still fire once they pass
        // within the buffer window.
        if (p.State == MovementState.WallStick) return;
        if (p.Condition != ConditionType.Normal) return;
        if (p.CurrentAttack == AttackKind.Dash && p.AttackPhase != AttackPhase.None) return;
        if (!BufferFresh(world, p.JumpBufferedAtTick)) return;

        switch (p.State)
        {
            case MovementState.Grounded:
                p.Velocity.Y = SimConfig.JumpVelocity;
                p.State = MovementState.Airborne;
                p.StateTime = 0;
                p.AirborneFromJump = true;
                // Jumping ends sprint, so sprinting in the air needs a fresh press.
                p.SprintActive = false;
                p.JumpStartedFromSprint = false;
                p.JumpBufferedAtTick = -1;
                break;
            case MovementState.Dodging:
                ClampHorizontal(p, SimConfig.RunSpeed);
                p.Velocity.Y = SimConfig.JumpVelocity;
                p.State = MovementState.Airborne;
                p.StateTime = 0;
                p.AirborneFromJump = true;
                p.JumpStartedFromSprint = false;
                p.JumpBufferedAtTick = -1;
                break;
            case MovementState.Airborne:
                bool contact = p.TouchingWall;
                // A jumped player within 0.35 beyond its radius of a wall is snapped onto it.
                // Walking off a ledge leaves AirborneFromJump false, which rules out a stick.
                if (!contact && p.AirborneFromJump && FindNearbyWall(world, p, 0.35f, out var snapNormal, out var snapPos))
                {
                    p.Position.X = snapPos.X;
                    p.Position.Z = snapPos.Z;
                    p.WallNormal = snapNormal;
                    p.TouchingWall = true;
                    contact = true;
                }
                if (contact && p.AirborneFromJump)
                {
                    if (p.TrySpendSp(SimConfig.WallJumpCost))
                    {
                        // Arrival speed comes from velocity taken before Collide removed its
                        // into-wall part, so head-on impacts still count.
                        p.WallStickArrivalSpeed = p.PreCollisionHorizontalVel.Length();
                        p.Velocity = Vector3.Zero;
                        p.State = MovementState.WallStick;
                        p.StateTime = 0;
                    }
                    p.JumpBufferedAtTick = -1;
                }
                break;
        }
    }

    /// <summary>
    /// Finds the nearest side of a vertically overlapping solid within PlayerRadius + margin.
    /// Example: a box with Max.X 10, the player at X 10.6, radius 0.4 and margin 0.35 give d 0.6,
    /// normal +X and snap X 10.4.
    /// </summary>
    static bool FindNearbyWall(SimWorld world, PlayerState p, float margin, out Vector3 normal, out Vector3 snapPos)
    {
        normal = Vector3.Zero;
        snapPos = p.Position;
        float best = float.MaxValue;
        float radius = SimConfig.PlayerRadius + margin;
        foreach (var aabb in world.EnumerateSolids())
        {
            if (p.Position.Y >= aabb.Max.Y || p.Position.Y + SimConfig.PlayerHeight <= aabb.Min.Y) continue;
            float nx = Math.Clamp(p.Position.X, aabb.Min.X, aabb.Max.X);
            float nz = Math.Clamp(p.Position.Z, aabb.Min.Z, aabb.Max.Z);
            float dx = p.Position.X - nx;
            float dz = p.Position.Z - nz;
            float d = MathF.Sqrt(dx * dx + dz * dz);
            // A d under 0.01 means the centre lies inside or on the box in XZ, where no normal
            // exists.
            if (d < 0.01f || d > radius || d >= best) continue;
            best = d;
            normal = new Vector3(dx / d, 0, dz / d);
            snapPos = new Vector3(nx + normal.X * SimConfig.PlayerRadius, p.Position.Y,
                                  nz + normal.Z * SimConfig.PlayerRadius);
        }
        return best < float.MaxValue;
    }

    static void ApplyGravity(PlayerState p)
    {
        // No gravity applies in AnchorPhase 2, while the Flying skill is active, on the ground, or
        // in a wall stick.
        if (p.AnchorPhase == 2) return;
        if (p.SkillActive && p.EquippedSkill == SkillType.Flying) return;
        if (p.State is MovementState.Grounded or MovementState.WallStick) return;
        float gMult = (p.State == MovementState.Airborne && p.SprintActive) ? SimConfig.AirDashGravityMult : 1f;
        p.Velocity.Y -= SimConfig.Gravity * gMult * SimConfig.Dt;
    }

    static void Integrate(PlayerState p)
    {
        p.PrevPosition = p.Position;
        p.Position += p.Velocity * SimConfig.Dt;
    }

    static void Collide(SimWorld world, PlayerState p)
    {
        // Captured before wall pushes trim velocity; the next tick's wall stick reads it.
        p.PreCollisionHorizontalVel = new Vector3(p.Velocity.X, 0, p.Velocity.Z);
        p.TouchingWall = false;

        // Horizontal pass: pop out of solids and stop pressing into them.
        foreach (var aabb in world.EnumerateSolids())
        {
            if (!aabb.OverlapsCircleXZ(p.Position, SimConfig.PlayerRadius)) continue;

            // Landing on the top surface from above.
            bool stepTop = p.PrevPosition.Y >= aabb.Max.Y - 0.001f
                && p.Position.Y <= aabb.Max.Y;
            if (stepTop)
            {
                p.Position.Y = aabb.Max.Y;
                if (p.Velocity.Y < 0) p.Velocity.Y = 0;
                continue;
            }

            // Step-up: a grounded player climbs a low obstruction instead of being pushed sideways.
            if (p.State == MovementState.Grounded
                && aabb.Max.Y > p.Position.Y + 0.001f
                && aabb.Max.Y <= p.Position.Y + SimConfig.StepUpHeight)
            {
                p.Position.Y = aabb.Max.Y;
                if (p.Velocity.Y < 0) p.Velocity.Y = 0;
                continue;
            }

            if (aabb.ResolveCircle(ref p.Position, SimConfig.PlayerRadius, SimConfig.PlayerHeight, out var normal))
            {
                p.TouchingWall = true;
                p.WallNormal = normal;
                // Only the part pointing into the wall is removed: (-3, 0, 2) against the normal
                // (1, 0, 0) gives intoNormal 3 and leaves (0, 0, 2).
                float intoNormal = Vector3.Dot(new Vector3(p.Velocity.X, 0, p.Velocity.Z), -normal);
                if (intoNormal > 0)
                {
                    p.Velocity.X += normal.X * intoNormal;
                    p.Velocity.Z += normal.Z * intoNormal;
                }
            }
        }

        // Support is the highest overlapped box top no more than 0.05 above the feet, or the world
        // ground if none qualifies.
        float groundY = world.GroundY;
        foreach (var aabb in world.EnumerateSolids())
        {
            if (aabb.Max.Y > groundY && aabb.Max.Y <= p.Position.Y + 0.05f
                && aabb.OverlapsCircleXZ(p.Position, SimConfig.PlayerRadius))
            {
                groundY = aabb.Max.Y;
            }
        }
        p.SupportY = groundY;

        // A wall-stuck player is never grounded here. Landing resets AirborneFromJump and
        // WallJumpLock.
        if (p.State != MovementState.WallStick && p.Position.Y <= groundY + 0.001f && p.Velocity.Y <= 0f)
        {
            p.Position.Y = groundY;
            p.Velocity.Y = 0;
            if (p.State == MovementState.Airborne)
            {
                p.State = MovementState.Grounded;
                p.StateTime = 0;
            }
            p.AirborneFromJump = false;
            p.WallJumpLock = false;
        }
        else if (p.State == MovementState.Grounded && p.Position.Y > groundY + 0.001f)
        {
            p.State = MovementState.Airborne;
            p.StateTime = 0;
            p.AirborneFromJump = false;
        }
    }

    /// <summary>
    /// Reads the SupportY left by the previous Collide. It matches Position because Integrate has
    /// not yet run this tick.
    /// </summary>
    static bool OnGround(PlayerState p) => p.Position.Y <= p.SupportY + 0.001f && p.Velocity.Y <= 0;
}
