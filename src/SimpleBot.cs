// SimpleBot.cs — dummy AI.
namespace GameSim;

using System;
using System.Numerics;

/// <summary>
/// Builds one InputCommand per call from the current world state alone. It keeps no memory between
/// calls, and timing variety comes from world.Tick modulo arithmetic.
/// </summary>
public static class SimpleBot
{
    /// <summary>
    /// All horizontal distances. The bot does not chase beyond 12 unless the target carries the
    /// ball, attacks within 2, and sprints when farther than 5.
    /// </summary>
    public const float AggroRange = 12f;
    public const float AttackRange = 2.0f;
    public const float SprintRange = 5f;

    public static InputCommand Think(SimWorld world, PlayerState me, PlayerState target)
    {
        // Every early return sends this command as it stands: no movement and no buttons, stamped
        // with the current tick.
        InputCommand input = new() { Tick = (uint)world.Tick };
        // Levels with a kill plane: steer navigation legs via the catwalks.
        // Flat arenas pass destinations straight through.
        Vector3 Steer(Vector3 dest)
        {
            // A KillY at or below float.MinValue marks a level with no kill plane.
            if (world.KillY <= float.MinValue) return dest;
            // voxel map: route between the ground and the raised ends
            if (world.VoxMapMode)
            {
                // Voxel routing only runs when a touchdown match exists; otherwise the destination
                // passes through unchanged.
                if (world.Touchdown == null) return dest;
                float side = me.Position.X < 0 ? -1f : 1f;
                // The stages are checked in order and the first match is returned, so repeated
                // calls walk the bot up to a raised end one leg at a time.
                if (dest.Y > 6f && MathF.Abs(dest.X) > 36f && me.Position.Y < 8.5f)
                {
                    float dSide = dest.X < 0 ? -1f : 1f;
                    float bridgeZ = dSide < 0 ? -20f : 20f;
                    if (MathF.Abs(me.Position.X) < 22f && me.Position.Y < 2.5f)
                        return new Vector3(dSide * 24f, 0, 0);
                    if (me.Position.Y < 8.5f && me.Position.X * dSide < 27f || MathF.Abs(me.Position.Z - bridgeZ) > 2f && me.Position.X * dSide < 40f)
                        return new Vector3(dSide * 33f, 0, bridgeZ);
                    if (me.Position.X * dSide < 40.5f)
                        return new Vector3(dSide * 41f, 0, bridgeZ);
                    if (MathF.Abs(me.Position.Z) > 15f)
                        return new Vector3(dSide * 44.5f, 0, dSide < 0 ? -14f : 14f);
                    return dest;
                }
                // Going down from a raised end, the bot is sent toward the middle on its own X
                // side.
                if (dest.Y < 2.5f && MathF.Abs(dest.X) < 22f && me.Position.Y > 2.5f)
                {
                    if (me.Position.Y > 6f && MathF.Abs(me.Position.X) > 43f) return new Vector3(side * 44f, 0, 0);
                    if (MathF.Abs(me.Position.X) > 22f) return new Vector3(side * 24f, 0, 0);
                }
                return dest;
            }
            // These flags test whether the bot and the destination are inside the low box |Z| <
            // 2.4, |X| < 12.4, Y < 2.5. The branches below route into or out of that box.
            bool mine = MathF.Abs(me.Position.Z) < 2.4f && MathF.Abs(me.Position.X) < 12.4f && me.Position.Y < 2.5f;
            bool theirs = MathF.Abs(dest.Z) < 2.4f && MathF.Abs(dest.X) < 12.4f && dest.Y < 2.5f;
            // A raised bot heading low, or across to the other Z side, first moves to the catwalk
            // edge on its own side, then drops.
            if (me.Position.Y > 3f)
            {
                if (dest.Y < 3f || MathF.Sign(dest.Z) != MathF.Sign(me.Position.Z))
                {
                    float side = me.Position.Z < 0 ? -1f : 1f; // catwalks run along ±Z at x=±4.5
                    float edgeX = side < 0 ? -4.5f : 4.5f;
                    if (MathF.Abs(me.Position.X - edgeX) > 1.2f) return new Vector3(edgeX, 4f, side * 13f);
                    return new Vector3(edgeX, 0, side * 6f);
                }
            }
            if (mine && !theirs)
            {
                float side = dest.Z < 0 ? -1f : 1f;
                float edgeX = side < 0 ? -4.5f : 4.5f;
                if (MathF.Abs(me.Position.X - edgeX) > 0.9f) return new Vector3(edgeX, 0, 0);
                return new Vector3(edgeX, 0, side * 3.4f); // flip to the catwalk
            }
            if (!mine && theirs)
            {
                float side = me.Position.Z < 0 ? -1f : 1f;
                float edgeX = side < 0 ? -4.5f : 4.5f;
                if (MathF.Abs(me.Position.Z) > 3.2f || MathF.Abs(me.Position.X - edgeX) > 0.9f)
                    return new Vector3(edgeX, 0, side * 3.2f);
                return new Vector3(edgeX, 0, side * 1.1f);
            }
            // high destination while we're still down on the ground floor
            if (dest.Y > 2.5f && me.Position.Y < 3f)
            {
                float side = dest.Z < 0 ? -1f : 1f;
                float gapX = side < 0 ? 13.5f : -13.5f;
                bool onBridge = MathF.Abs(me.Position.X - gapX) < 1.8f && me.Position.Z * side > 2.2f;
                if (!onBridge) return new Vector3(gapX, 0f, side * 1.5f); // walk to the gap edge first
                return new Vector3(gapX, 0f, side * 12.5f);               // then onto the bridge
            }
            return dest;
        }
        Vector3 toTarget = target.Position - me.Position;
        // Height differences are ignored; only the horizontal offset is used for chasing.
        Vector3 dir = new(toTarget.X, 0, toTarget.Z);
        float dist = dir.Length();

        // A bot standing on its target returns an empty command, before any touchdown logic runs.
        if (dist < 1e-2f) return input;
        var td = world.Touchdown;
        // An invisible target is ignored unless it is both within 4 units and moving faster than 1
        // unit per second horizontally; carrying or racing for the ball goes on regardless.
        if (target.SkillActive && target.EquippedSkill == SkillType.Invisible
            && (td == null || td.CarrierId != me.Id && td.CarrierId >= 0)
            && ((target.Velocity.X*target.Velocity.X + target.Velocity.Z*target.Velocity.Z) <= 1f
                || dist > 4f)) return input;
        // touchdown mode: the carrier runs for the goal, a loose ball is raced for
        if (td != null)
        {
            if (td.CarrierId == me.Id)
            {
                foreach (var (owner, goal) in td.Goals)  // the other team's end zone
                    if (owner != td.TeamOf(me.Id))
                    {
                        // The carrier heads for the centre of the first goal not owned by its
                        // team, routed through Steer.
                        Vector3 toGoal = Steer(new Vector3((goal.Min.X+goal.Max.X)/2, 0, (goal.Min.Z+goal.Max.Z)/2)) - me.Position;
                        toGoal.Y = 0;
                        float glen = toGoal.Length();
                        if (glen < 0.1f) break;
                        var gd = toGoal / glen;
                        input.MoveX = gd.X; input.MoveZ = gd.Z; input.AimX = gd.X; input.AimZ = gd.Z;
                        if (glen > 4f) input.Held |= Buttons.Sprint;
                        break;
                    }
                return input;
            }
            if (td.CarrierId < 0) // loose ball — race for it
            {
                Vector3 d3 = Steer(td.FumbiPos) - me.Position;
                d3.Y = 0;
                float len3 = d3.Length();
                if (len3 > 0.3f)
                {
                    var n3 = d3 / len3;
                    input.MoveX = n3.X; input.MoveZ = n3.Z; input.AimX = n3.X; input.AimZ = n3.Z;
                    if (len3 > 5f) input.Held |= Buttons.Sprint;
                }
                return input;
            }
            // The bot leaves alone a target standing in a protected zone owned by another team.
            foreach (var (owner, zone) in td.Protected)
                if (owner != td.TeamOf(me.Id) && zone.OverlapsCircleXZ(target.Position, 0.4f))
                    return input;
            Vector3 dest = Steer(target.Position);
            Vector3 dc = dest - target.Position;
            // If Steer changed the point, the bot is still on a routing leg and just sprints
            // toward it. Otherwise it falls through to normal combat.
            if (dc.LengthSquared() > 0.1f)
            {
                Vector3 dm = dest - me.Position; dm.Y = 0;
                float len = dm.Length();
                if (len > 0.2f)
                {
                    var nm = dm / len;
                    input.MoveX = nm.X; input.MoveZ = nm.Z; input.AimX = nm.X; input.AimZ = nm.Z;
                    input.Held |= Buttons.Sprint;
                }
                return input;
            }
        }

        Vector3 n = dir / dist;
        input.AimX = n.X;
        input.AimZ = n.Z;

        bool hasBall = td != null && td.CarrierId == target.Id;
        if (dist > AggroRange && !hasBall) return input;

        int tick = world.Tick;

        // The bot dodges on only 2 of every 50 ticks, perpendicular to the line to the target, and
        // the side flips every 50 ticks. Example: at tick 150, 150 % 50 = 0 triggers a dodge, and
        // 150 % 100 = 50 gives s = -1.
        if (target.AttackPhase is AttackPhase.Windup or AttackPhase.Active && dist < 3.2f && (tick % 50 < 2))
        {
            float s = (tick % 100 < 50) ? 1f : -1f;
            input.Pressed |= Buttons.Dodge;
            input.DodgeDirX = -n.Z * s;
            input.DodgeDirZ = n.X * s;
            return input;
        }

        if (dist > AttackRange)
        {
            input.MoveX = n.X;
            input.MoveZ = n.Z;
            if (dist > SprintRange) input.Held |= Buttons.Sprint;
            return input;
        }

        // Attacks follow a 240-tick cycle: held for the first 40 ticks, then a fresh press on
        // every 14th tick. Example: tick 294 gives 294 % 240 = 54 and 294 % 14 = 0, so it presses.
        if (tick % 240 < 40) input.Held |= Buttons.Attack;
        else if (tick % 14 == 0)
        {
            input.Pressed |= Buttons.Attack;
            input.Held |= Buttons.Attack;
        }

        return input;
    }
}
