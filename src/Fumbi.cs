using System;
using System.Numerics;

namespace GameSim;

/// <summary>Touchdown match state, carried on the SimWorld.</summary>
public sealed class TouchdownState
{
    /// <summary>
    /// Any id of zero or more counts as a carrier; the ball's position then follows that player.
    /// </summary>
    public int CarrierId = -1;                       // -1 => FumbiPos is the ball (loose)
    public Vector3 FumbiHome;
    public Vector3 FumbiPos;
    public readonly System.Collections.Generic.Dictionary<int, Aabb> Goals = new();
    public readonly System.Collections.Generic.List<(int teamIndex, Aabb bounds)> Protected = new();
    public readonly System.Collections.Generic.Dictionary<int, int> Score = new();
    public readonly System.Collections.Generic.Dictionary<int, int> Teams = new();
    /// <summary>
    /// Players with no explicit team: ids 1 and 2 map to themselves, otherwise odd ids go to team 1
    /// and even ids to team 2.
    /// </summary>
    public int TeamOf(int id) => Teams.TryGetValue(id, out var t) ? t : (id is 1 or 2 ? id : (id % 2 == 1 ? 1 : 2));
    /// <summary>
    /// Tick compares this with the carrier's Deaths, so any respawn after pickup drops the ball.
    /// </summary>
    public int CarrierDeathsAtPickup;
    public int ResetLockUntilTick;
}

public static class Fumbi
{
    public const float DrainPerSec = 5f;
    public const float PickupRadius = 1.2f;
    public const float CarryHeight = 1.55f;
    public const float HoverHeight = 0.22f;
    public const float ScoreRadius = 0.5f;
    /// <summary>
    /// Ticks before the ball can be picked up again after a reset or a goal.
    /// </summary>
    public const int GoalResetTicks = 30;
    public const int DropResetTicks = 8;

    public static void ResetBall(SimWorld world, TouchdownState td)
    {
        td.CarrierId = -1;
        td.FumbiPos = td.FumbiHome;
        // The reset lock stops the ball from being picked up at home on the same tick.
        td.ResetLockUntilTick = world.Tick + GoalResetTicks;
    }

    /// <summary>Run once per sim tick: protected zones, carrier death drops, scoring
    /// on an enemy goal, and pickup by the first free rider to touch the ball.</summary>
    public static void Tick(SimWorld world)
    {
        var td = world.Touchdown;
        if (td == null) return;
        foreach (var (teamIndex, bounds) in td.Protected)
            foreach (var (id, player) in world.Players)
                if (player.Position.Y <= bounds.Max.Y && bounds.OverlapsCircleXZ(player.Position, 0.25f))
                {
                    // Own zone only resets a carried ball; an enemy zone is lethal.
                    bool carried = td.CarrierId == id, own = td.TeamOf(id) == teamIndex;
                    // A carrier entering either zone resets the ball; only an enemy zone also
                    // respawns the player.
                    if (own) { if (carried) ResetBall(world, td); }
                    else { if (carried) ResetBall(world, td); player.LastDamageTaken = 999f; Combat.Respawn(player); }
                }
        if (td.CarrierId >= 0 && world.Players.TryGetValue(td.CarrierId, out var carrier))
        {
            if (carrier.Deaths != td.CarrierDeathsAtPickup)
            {
                // Death drops the ball where it fell (kept above the floor), then it resets.
                td.CarrierId = -1;
                // The ball drops 1.33 below the carry point but never goes under the hover height.
                td.FumbiPos.Y = MathF.Max(HoverHeight, td.FumbiPos.Y - 1.33f);
                td.ResetLockUntilTick = world.Tick + DropResetTicks;
                return;
            }
            td.FumbiPos = carrier.Position + new Vector3(0, CarryHeight, 0);
            foreach (var (team, goal) in td.Goals)
            {
                // Score only on an enemy goal.
                if (team == td.TeamOf(carrier.Id)) continue;
                if (carrier.Position.Y <= goal.Max.Y && goal.OverlapsCircleXZ(carrier.Position, ScoreRadius))
                {
                    // The score is kept per player id, not per team.
                    td.Score[carrier.Id] = td.Score.GetValueOrDefault(carrier.Id) + 1;
                    td.CarrierId = -1;
                    td.FumbiPos = td.FumbiHome;
                    td.ResetLockUntilTick = world.Tick + GoalResetTicks;
                    break;
                }
            }
            return;
        }
        // A carrier id that is no longer among the players frees the ball.
        td.CarrierId = -1;
        if (world.Tick < td.ResetLockUntilTick) return;
        // Pickup: first non-stunned rider within reach of the hovering ball.
        foreach (var (id, player) in world.Players)
        {
            if (player.Condition is not (ConditionType.Normal or ConditionType.Flinch)) continue;
            var offset = player.Position - td.FumbiPos;
            var flat = new Vector3(offset.X, 0, offset.Z);
            // The ball may be up to 2.2 above the player's feet but at most PickupRadius below
            // them.
            if (flat.LengthSquared() > PickupRadius * PickupRadius || offset.Y < -2.2f || offset.Y > PickupRadius) continue;
            // Players are scanned in dictionary order, so the first match wins even when several
            // are in reach.
            td.CarrierId = id;
            td.CarrierDeathsAtPickup = player.Deaths;
            Skills.Deactivate(player);
            Combat.CancelAttack(player);
            return;
        }
    }
}
