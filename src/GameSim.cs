/*
 * Runs a fixed-step game simulation. SimWorld holds the players, static walls, temporary block
 * walls and the optional touchdown minigame, and Step advances everything by one tick. Each tick
 * removes destroyed or expired blocks, then runs conditions, skills, movement and attacks for each
 * player in that order, then ticks the ball and increments Tick. Skills reads the skill button to
 * drive the equipped skill, paying one-off costs through TrySpendSp and per-second drains through
 * DrainSp. Block walls and binds store absolute expiry ticks, computed as seconds divided by
 * SimConfig.Dt, so they compare directly with SimWorld.Tick.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace GameSim
{
    /// <summary>
    /// Holds all per-match state. Tick counts completed Step calls, and only ForceTick can set it
    /// any other way.
    /// </summary>
    public sealed class SimWorld
    {
        /// <summary>
        /// Keyed by player id. AddPlayer uses Dictionary.Add, so adding an id that is already
        /// present throws.
        /// </summary>
        private readonly Dictionary<int, PlayerState> _players = new();
        public readonly List<Aabb> Walls = new();
        public float GroundY;
        /// <summary>
        /// At float.MinValue no position is below it until it is set, so the kill-plane respawn in
        /// StepPlayerOnly never fires by default.
        /// </summary>
        public float KillY = float.MinValue;
        public int Tick { get; private set; }

        public bool VoxMapMode;
        public readonly List<BlockWall> Blocks = new();

        /// <summary>
        /// When null, PvpAllowed permits every pair of positions; when set, both positions must lie
        /// inside it.
        /// </summary>
        public Aabb? PvpOnlyZone;

        public void ForceTick(int t) => Tick = t;

        public IReadOnlyDictionary<int, PlayerState> Players => _players;

        /// <summary>
        /// Each point must overlap the zone in XZ with a 0.2 radius and have Y between Min.Y - 0.5
        /// and Max.Y. Example: with Min.Y 0 and Max.Y 4, Y -0.3 passes and Y 4.1 fails, giving 0.5
        /// of slack below the floor but none above the top.
        /// </summary>
        public bool PvpAllowed(in Vector3 a, in Vector3 b)
        {
            if (PvpOnlyZone is not Aabb z) return true;
            return z.OverlapsCircleXZ(a, 0.2f) && a.Y >= z.Min.Y - 0.5f && a.Y <= z.Max.Y &&
                   z.OverlapsCircleXZ(b, 0.2f) && b.Y >= z.Min.Y - 0.5f && b.Y <= z.Max.Y;
        }

        // ---- Touchdown minigame ----

        // Non-null while the touchdown minigame is running.
        public TouchdownState Touchdown;

        /// <summary>
        /// Replaces any running minigame with a fresh state whose ball starts at its home. It
        /// zeroes a score only for the players present at this moment, so players added later get
        /// no entry here.
        /// </summary>
        public void StartTouchdown(Vector3 fumbiHome, IReadOnlyDictionary<int, Aabb> goals, IReadOnlyList<(int TeamId, Aabb Zone)> protectedZones = null)
        {
            var td = new TouchdownState { FumbiHome = fumbiHome, FumbiPos = fumbiHome };
            foreach (var (team, box) in goals)
                td.Goals[team] = box;
            if (protectedZones != null)
                td.Protected.AddRange(protectedZones);
            foreach (var id in _players.Keys)
                td.Score[id] = 0;
            Touchdown = td;
        }

        /// <summary>
        /// Ending the minigame is just clearing the field; Skills.Tick and StepPlayerOnly test it
        /// for null.
        /// </summary>
        public void StopTouchdown() => Touchdown = null;

        /// <summary>
        /// Yields walls first and then blocks, lazily, so callers see the block list as it stands
        /// while they iterate.
        /// </summary>
        public IEnumerable<Aabb> EnumerateSolids()
        {
            foreach (var w in Walls) yield return w;
            foreach (var b in Blocks) yield return b.Box;
        }

        public PlayerState AddPlayer(int id, Vector3 spawnPosition)
        {
            var p = new PlayerState { Id = id, Position = spawnPosition, SpawnPosition = spawnPosition };
            _players.Add(id, p);
            return p;
        }

        public void RemovePlayer(int id) => _players.Remove(id);

        /// <summary>
        /// Blocks are culled before any player moves, so a block whose ExpiresAtTick equals the
        /// current Tick is already gone this step. A player with no entry in inputs gets a default
        /// InputCommand, because TryGetValue leaves the out value at its default.
        /// </summary>
        public void Step(IReadOnlyDictionary<int, InputCommand> inputs)
        {
            Blocks.RemoveAll(b => b.Hp <= 0f || Tick >= b.ExpiresAtTick);
            foreach (var (id, p) in _players)
            {
                inputs.TryGetValue(id, out var input);
                StepPlayerOnly(p, in input);
            }
            // The ball ticks after every player has moved. Tick increments last, so anything cast
            // during this step records the pre-increment tick.
            Fumbi.Tick(this);
            Tick++;
        }

        public void StepPlayerOnly(PlayerState player, in InputCommand input)
        {
            // Reset each tick; the rising anchor phase sets it back to true.
            player.SpentSpThisTick = false;
            Combat.TickConditions(player);
            // Skills run before Movement.Step, so state and velocity set by a skill this tick are
            // in place before movement runs.
            Skills.Tick(this, player, in input);
            Movement.Step(this, player, in input);
            Combat.TickAttack(this, player, in input);
            // Falling below KillY records 999 damage and resets the ball if this player carries
            // it, then respawns the player.
            if (player.Position.Y < KillY)
            {
                player.LastDamageTaken = 999f;
                if (Touchdown != null && Touchdown.CarrierId == player.Id) Fumbi.ResetBall(this, Touchdown);
                Combat.Respawn(player);
            }
        }
    }

    /// <summary>
    /// Temporary wall created by the Block skill. Step removes it once Hp reaches 0 or Tick reaches
    /// ExpiresAtTick.
    /// </summary>
    public sealed class BlockWall
    {
        public int OwnerId;
        public Aabb Box;
        public float Hp;
        public int ExpiresAtTick;
    }

    public static class Skills
    {
        /// <summary>
        /// Costs are paid once through TrySpendSp. PerSec values are passed to DrainSp every tick,
        /// and durations are in seconds.
        /// </summary>
        public const float ShieldDrainPerSec = 12f;
        public const float ShieldDeployDelay = 0.2f;
        public const float ShieldBlockExtraSp = 4f;
        public const float AnchorCost = 35f;
        public const float AnchorRange = 30f;
        public const float AnchorPullSpeed = 24f;
        public const float AnchorRiseTime = 0.3f;
        public const float AnchorRiseSpeed = 5f;
        public const float InvisCost = 20f;
        public const float InvisDrainPerSec = 7f;
        public const float InvisMoveExtraDrain = 5f;
        public const float BlockCost = 35f;
        public const float BlockHp = 120f;
        public const float BlockLifetime = 10f;
        public const float BlockDistance = 1.8f;
        public const float BlockHalfWidth = 1.3f;
        public const float BlockHeight = 2.2f;
        public const float BlockHalfThick = 0.18f;
        public const float FlyCost = 20f;
        public const float FlyDrainPerSec = 7f;
        public const float FlyRiseSpeed = 3.5f;
        public const float FlyHitSpDrain = 15f;
        public const float BindCost = 35f;
        public const float BindRange = 18f;
        public const float BindDuration = 3f;
        public const float MetalCost = 20f;
        public const float MetalDrainPerSec = 8f;
        public const float MetalDamageMult = 0.5f;
        public const float MetalReflectFrac = 0.25f;
        public const float MetalHealPerSec = 2.5f;
        /// <summary>
        /// The ball carrier gets every skill switched off and drains Fumbi.DrainPerSec instead,
        /// skipping all skill logic.
        /// </summary>
        public static void Tick(SimWorld world, PlayerState p, in InputCommand input)
        {
            // Touchdown minigame: the ball carrier can't use skills (they just run).
            if (world.Touchdown?.CarrierId == p.Id) { Deactivate(p); p.DrainSp(Fumbi.DrainPerSec); return; }
            bool held = input.IsHeld(Buttons.Skill);
            bool pressed = input.WasPressed(Buttons.Skill);

            // Stun/thrown/knockdown/getting-up kill sustained skills, shield, anchor.
            if (p.Condition == ConditionType.Stun || p.Condition == ConditionType.Thrown ||
                p.Condition == ConditionType.Knockdown || p.Condition == ConditionType.GettingUp ||
                (p.Condition == ConditionType.Flinch &&
                 (p.EquippedSkill == SkillType.Shield || p.EquippedSkill == SkillType.Anchoring ||
                  p.EquippedSkill == SkillType.Flying)))
            {
                // Flinch cancels only Shield, Anchoring and Flying; the other listed conditions
                // cancel every skill.
                Deactivate(p);
                return;
            }
            // Dodging kills any sustained skill except Flying.
            if (p.State == MovementState.Dodging && p.EquippedSkill != SkillType.Flying)
                Deactivate(p);

            // Block and Bind fire once on a press, while the other skills run every tick through
            // their own state.
            switch (p.EquippedSkill)
            {
                case SkillType.Shield: TickShield(p, held); break;
                case SkillType.Anchoring: TickAnchor(world, p, in input, held, pressed); break;
                // Invisibility drains 7 SP per second while standing and 12 while the input has
                // movement.
                case SkillType.Invisible: TickSustained(p, held, pressed, InvisCost,
                    InvisDrainPerSec + (input.HasMove ? InvisMoveExtraDrain : 0f)); break;
                case SkillType.Flying: TickFlying(p, held, pressed); break;
                case SkillType.Metallic:
                    TickSustained(p, held, pressed, MetalCost, MetalDrainPerSec);
                    // Healing adds 2.5 HP per second, capped at MaxHp. It runs only if
                    // TickSustained left the skill active this tick.
                    if (p.SkillActive) p.Hp = MathF.Min(SimConfig.MaxHp, p.Hp + MetalHealPerSec * SimConfig.Dt);
                    break;
                case SkillType.Block:
                    if (pressed && p.State != MovementState.Dodging) CastBlock(world, p);
                    break;
                case SkillType.Bind:
                    if (pressed && p.State != MovementState.Dodging) CastBind(world, p, in input);
                    break;
            }
        }

        public static void Deactivate(PlayerState p)
        {
            p.SkillActive = false;
            p.SkillTimer = 0f;
            p.AnchorPhase = 0;
        }

        /// <summary>
        /// The shield has no upfront cost. After k held ticks SkillTimer is k·Dt, and the shield
        /// activates once that reaches 0.2. Letting go, sprinting, or any state other than Grounded
        /// or Airborne resets the timer, so the delay starts over.
        /// </summary>
        private static void TickShield(PlayerState p, bool held)
        {
            // Holdable while running (not while sprinting).
            bool canHold = held && !p.SprintActive && (p.State == MovementState.Grounded || p.State == MovementState.Airborne);
            if (!canHold) { p.SkillActive = false; p.SkillTimer = 0f; return; }
            p.SkillTimer += SimConfig.Dt;
            if (p.SkillTimer < ShieldDeployDelay) return;
            p.SkillActive = true;
            p.DrainSp(ShieldDrainPerSec);
            if (p.Sp <= 0f) { p.SkillActive = false; p.SkillTimer = 0f; }
        }

        /// <summary>
        /// Activation needs a fresh press and a successful payment, and no drain is taken on that
        /// tick. Releasing the button ends the skill with no refund, and SP reaching 0 also ends
        /// it.
        /// </summary>
        private static void TickSustained(PlayerState p, bool held, bool pressed, float cost, float drain)
        {
            if (!p.SkillActive)
            {
                if (pressed && p.TrySpendSp(cost)) p.SkillActive = true;
                return;
            }
            if (!held) { p.SkillActive = false; return; }
            p.DrainSp(drain);
            if (p.Sp <= 0f) p.SkillActive = false;
        }

        /// <summary>
        /// While active, flying overwrites vertical velocity with 3.5 every tick and clears
        /// WallJumpLock. A grounded player is moved to Airborne as if not from a jump.
        /// </summary>
        private static void TickFlying(PlayerState p, bool held, bool pressed)
        {
            TickSustained(p, held, pressed, FlyCost, FlyDrainPerSec);
            if (!p.SkillActive) return;
            if (p.State == MovementState.Grounded)
            {
                // Flying from the ground -> enters Airborne.
                p.State = MovementState.Airborne;
                p.StateTime = 0f;
                p.AirborneFromJump = false;
            }
            p.WallJumpLock = false;
            p.Velocity.Y = FlyRiseSpeed;
        }

        /// <summary>
        /// AnchorPhase 0 is idle, 1 is rising while the button is held, and 2 is pulling toward
        /// AnchorPoint.
        /// </summary>
        private static void TickAnchor(SimWorld world, PlayerState p, in InputCommand input, bool held, bool pressed)
        {
            switch (p.AnchorPhase)
            {
                case 0:
                    // The cast needs Grounded or Airborne and no attack in progress. The 35 SP is
                    // paid up front and is not refunded on a miss or a jump cancel.
                    if (pressed && (p.State == MovementState.Grounded || p.State == MovementState.Airborne) && p.AttackPhase == AttackPhase.None && p.TrySpendSp(AnchorCost))
                    {
                        p.AnchorPhase = 1; p.SkillTimer = 0f;
                        Combat.CancelAttack(p);
                    }
                    break;
                case 1: // rising
                    p.SpentSpThisTick = true;
                    p.SkillTimer += SimConfig.Dt;
                    // The rise moves the player up 5 per second for the first 0.3 seconds, 1.5
                    // units in all, then holds.
                    if (p.SkillTimer < AnchorRiseTime) p.Position.Y += AnchorRiseSpeed * SimConfig.Dt;
                    if (input.HasAim) p.FacingYaw = MathF.Atan2(input.AimX, input.AimZ);
                    // Jump cancels the pre-cast.
                    if (input.WasPressed(Buttons.Jump))
                    {
                        p.AnchorPhase = 0;
                        p.State = MovementState.Airborne;
                        p.StateTime = 0f;
                        p.AirborneFromJump = true;
                        p.Velocity.Y = SimConfig.JumpVelocity;
                        break;
                    }
                    // Releasing fires a ray from muzzle height along the aim, up to 30 units. Each
                    // hit shortens best, so the nearest solid wins; with no hit the cast simply
                    // ends.
                    if (!held)
                    {
                        var dir = AimOf(p, in input);
                        var origin = p.Position + new Vector3(0f, Ranged.MuzzleHeight, 0f);
                        float best = AnchorRange;
                        bool hit = false;
                        foreach (var s in world.EnumerateSolids())
                        {
                            if (s.IntersectRay(origin, dir, best, out var t)) { best = t; hit = true; }
                        }
                        if (hit)
                        {
                            // The anchor sits 0.05 short of the surface, clamped so it is never
                            // behind the origin.
                            p.AnchorPoint = origin + dir * MathF.Max(0f, best - 0.05f);
                            p.AnchorPhase = 2; p.State = MovementState.Airborne; p.StateTime = 0f; p.AirborneFromJump = false;
                        }
                        else p.AnchorPhase = 0;
                    }
                    break;
                case 2: // pulling
                    if (input.WasPressed(Buttons.Jump))
                    {
                        p.AnchorPhase = 0;
                        p.Velocity = new Vector3(0f, SimConfig.JumpVelocity, 0f);
                        p.State = MovementState.Airborne;
                        p.AirborneFromJump = true;
                        break;
                    }
                    // Distance is measured from a point 0.6 above the player's position.
                    var toAnchor = (p.AnchorPoint - (p.Position + new Vector3(0f, 0.6f, 0f)));
                    float dist = toAnchor.Length();
                    // Pull ends when within 0.9 of the anchor, on touching a wall, or on landing; all
                    // three end in a jump-height hop so the player clears the ledge.
                    if (dist <= 0.9f || p.TouchingWall || p.State == MovementState.Grounded)
                    {
                        // The snap runs only between 0.05 and 2 units. It puts the 0.6-raised
                        // reference point 0.55 from the anchor along the pull line, e.g. a landing
                        // 1.5 away is pulled in to 0.55 before the hop.
                        if (dist > 0.05f && dist < 2f)
                        {
                            var u = toAnchor / dist;
                            p.Position = p.AnchorPoint - u * 0.55f - new Vector3(0f, 0.6f, 0f);
                        }
                        p.AnchorPhase = 0;
                        p.Velocity = new Vector3(0f, SimConfig.JumpVelocity, 0f);
                        p.State = MovementState.Airborne; p.StateTime = 0f; p.AirborneFromJump = true;
                        break;
                    }
                    // Velocity is reset to the full 24 per second toward the anchor every tick.
                    // dist is above 0.9 here, so the division is safe.
                    p.Velocity = toAnchor / dist * AnchorPullSpeed;
                    p.FacingYaw = MathF.Atan2(toAnchor.X, toAnchor.Z);
                    break;
            }
        }

        /// <summary>
        /// SP is paid first, and only then are the caster's earlier blocks removed, keeping one
        /// block per player.
        /// </summary>
        private static void CastBlock(SimWorld world, PlayerState p)
        {
            if (!p.TrySpendSp(BlockCost)) return;
            world.Blocks.RemoveAll(b => b.OwnerId == p.Id); // one at a time per player
            var fwd = new Vector3(MathF.Sin(p.FacingYaw), 0f, MathF.Cos(p.FacingYaw));
            var c = p.Position + fwd * BlockDistance;
            // The thin side of the box faces the dominant facing axis. Example: yaw 0 gives fwd
            // (0,0,1), so half is (1.3, 0, 0.18): the wall is 2.6 wide in X and 0.36 thick in Z,
            // centred 1.8 ahead and rising 2.2 from the caster's feet.
            var half = MathF.Abs(fwd.X) > MathF.Abs(fwd.Z)
                ? new Vector3(BlockHalfThick, 0f, BlockHalfWidth)
                : new Vector3(BlockHalfWidth, 0f, BlockHalfThick);
            world.Blocks.Add(new BlockWall
            {
                OwnerId = p.Id,
                Box = new Aabb(new Vector3(c.X - half.X, p.Position.Y, c.Z - half.Z),
                               new Vector3(c.X + half.X, p.Position.Y + BlockHeight, c.Z + half.Z)),
                Hp = BlockHp,
                ExpiresAtTick = world.Tick + (int)MathF.Ceiling(BlockLifetime / SimConfig.Dt)
            });
            p.LastSkillCastTick = world.Tick;
        }

        /// <summary>
        /// SP and LastSkillCastTick are spent before targeting, so a miss or a PvP-blocked target
        /// still costs the cast. The ray tests every other player, shrinking best so the nearest
        /// along the ray is chosen.
        /// </summary>
        private static void CastBind(SimWorld world, PlayerState p, in InputCommand input)
        {
            if (!p.TrySpendSp(BindCost)) return;
            p.LastSkillCastTick = world.Tick;
            var dir = AimOf(p, in input);
            var origin = p.Position + new Vector3(0f, Ranged.MuzzleHeight, 0f);
            PlayerState target = null;
            float best = BindRange;
            foreach (var (id, other) in world.Players)
            {
                if (id == p.Id) continue;
                if (Ranged.RayVsPlayer(origin, dir, best, other, out float t)) { best = t; target = other; }
            }
            // As with shots, the nearest player along the ray is bound only where PvP is allowed.
            if (target == null || !world.PvpAllowed(p.Position, target.Position)) return;
            // Bind the target for BindDuration and cut their sprint.
            target.BoundUntilTick = world.Tick + (int)MathF.Ceiling(BindDuration / SimConfig.Dt);
            target.SprintActive = false;
            p.BindTargetId = target.Id;
        }

        /// <summary>
        /// Falls back to the horizontal facing direction when the aim's squared length is under
        /// 0.001, then normalises so ray distances are in world units. Example: aim (0,0,0) with
        /// yaw π/2 gives (1,0,0).
        /// </summary>
        private static Vector3 AimOf(PlayerState p, in InputCommand input)
        {
            var aim = new Vector3(input.AimX, input.AimY, input.AimZ);
            if (aim.LengthSquared() < 0.001f)
                aim = new Vector3(MathF.Sin(p.FacingYaw), 0f, MathF.Cos(p.FacingYaw));
            return Vector3.Normalize(aim);
        }
    }
}
