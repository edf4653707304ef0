using System.Numerics;

namespace GameSim;

/// <summary>
/// Applies a voxel map file onto a <see cref="SimWorld"/>: walls, ground/kill
/// heights, goal pads and ball spawn from named markers ('goal1', 'goal2', 'ball'), plus optional per-team
/// player spawn points ('spawn1', 'spawn2').
/// </summary>
public static class VoxWorld
{
    /// <summary>
    /// Solids are returned alongside spawns so the caller keeps the same boxes that were added to
    /// the walls.
    /// </summary>
    public sealed record Result(List<VoxMap.Solid> Solids, Dictionary<int, Vector3> Spawns);

    /// <summary>Load and apply <paramref name="path"/>; returns null if it can't parse.</summary>
    public static Result? Apply(SimWorld w, string path)
    {
        List<VoxMap.Solid> solids;
        List<VoxMap.Marker> markers;
        // Any load failure returns null before the world is touched, so a bad file leaves the
        // current map intact.
        try { (solids, markers) = VoxMap.Load(path, 0.4f, -2f); } catch (Exception) { return null; }

        // Static ground: the voxels themselves, blocks cleared.
        w.StopTouchdown();
        w.Walls.Clear();
        w.Blocks.Clear();
        foreach (var s in solids) w.Walls.Add(s.Box);

        // Ground sits far below the map, so falling past KillY is what ends a player, not landing
        // on the ground.
        w.GroundY = -60f;
        w.KillY = -6f;
        w.VoxMapMode = true;
        w.PvpOnlyZone = null;

        static Vector3 Center(Aabb b) => new Vector3((b.Min.X + b.Max.X) / 2f, b.Min.Y, (b.Min.Z + b.Max.Z) / 2f);
        var goals = new Dictionary<int, Aabb>();
        var landings = new List<(int team, Aabb zone)>();
        var spawns = new Dictionary<int, Vector3>();
        Vector3? ballSpawn = null;
        foreach (var m in markers)
        {
            switch (m.Kind)
            {
                case "goal1": goals[1] = m.Box; break;
                case "goal2": goals[2] = m.Box; break;
                case "ray1": landings.Add((1, m.Box)); break;
                case "ray2": landings.Add((2, m.Box)); break;
                // Lifted 0.22 above the marker's floor so the ball starts clear of the surface
                // instead of inside it.
                case "ball": ballSpawn = Center(m.Box) + new Vector3(0f, Fumbi.HoverHeight, 0f); break;
                case "spawn1": spawns[1] = Center(m.Box); break;
                case "spawn2": spawns[2] = Center(m.Box); break;
                // Only the last 'pvp' marker counts; with none, the zone stays null after the
                // reset above.
                case "pvp": w.PvpOnlyZone = m.Box; break;
            }
        }
        // Each 'spawnN' cuboid is also a landing zone for team N, expanded a little
        // beyond the cuboid so the designer can draw roughly and still be on the mark.
        foreach (var m in markers)
        {
            if (m.Kind is not ("spawn1" or "spawn2")) continue;
            // Example: a spawn box from (0,0,0) to (2,2,2) gives a landing zone from
            // (-1.5,-0.5,-1.5) to (3.5,5,3.5).
            landings.Add((m.Kind == "spawn1" ? 1 : 2,
                new Aabb(m.Box.Min + new Vector3(-1.5f, -0.5f, -1.5f),
                         m.Box.Max + new Vector3(1.5f, 3.0f, 1.5f))));
        }
        // Respawn each player at their team's spawn point, so nobody rides in from wherever they stood before.
        foreach (var (id, ps) in w.Players)
        {
            // Ids 1 and 2 map to themselves; other ids alternate by parity, so 3 goes to team 1
            // and 4 to team 2.
            int team = id is >= 1 and <= 2 ? id : (id % 2 == 1 ? 1 : 2);
            if (spawns.TryGetValue(team, out var spawn)) { ps.SpawnPosition = spawn; ps.Position = spawn; ps.Velocity = Vector3.Zero; }
        }
        // Ball mode starts only when both goals and a ball marker exist; otherwise it stays
        // stopped from the call above.
        if (goals.Count == 2 && ballSpawn is { } sp) w.StartTouchdown(sp, goals, landings);
        return new Result(solids, spawns);
    }
}
