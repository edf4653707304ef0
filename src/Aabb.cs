using System;
using System.Numerics;

namespace GameSim;

/// <summary>Axis-aligned box.</summary>
public readonly struct Aabb
{
    public readonly Vector3 Min;
    public readonly Vector3 Max;
    public Aabb(Vector3 min, Vector3 max) { Min = min; Max = max; }

    /// <summary>Ray vs AABB slab test. Returns true and the entry distance if the ray
    /// (origin + t*dir, t in [0, maxT]) intersects.</summary>
    public bool IntersectRay(Vector3 origin, Vector3 dir, float maxT, out float t)
    {
        t = 0f;
        // tFar starts at maxT, so hits beyond the ray length are rejected.
        float tNear = 0f, tFar = maxT;
        for (int axis = 0; axis < 3; axis++)
        {
            float o = axis == 0 ? origin.X : axis == 1 ? origin.Y : origin.Z;
            float d = axis == 0 ? dir.X : axis == 1 ? dir.Y : dir.Z;
            float min = axis == 0 ? Min.X : axis == 1 ? Min.Y : Min.Z;
            float max = axis == 0 ? Max.X : axis == 1 ? Max.Y : Max.Z;
            // A ray parallel to this slab misses unless the origin lies within it.
            if (MathF.Abs(d) < 1e-6f)
            {
                if (o < min || o > max) return false;
                continue;
            }
            float t1 = (min - o) / d, t2 = (max - o) / d;
            if (t1 > t2) (t1, t2) = (t2, t1);
            tNear = MathF.Max(tNear, t1);
            tFar = MathF.Min(tFar, t2);
            // Slab intervals have stopped overlapping, so there is a miss.
            if (tNear > tFar) return false;
        }
        // An origin inside the box gives t = 0.
        t = tNear;
        return true;
    }

    /// <summary>True if a vertical cylinder (XZ-only test) at `position` overlaps this box.</summary>
    public bool OverlapsCircleXZ(Vector3 position, float radius)
    {
        float cx = Math.Clamp(position.X, Min.X, Max.X);
        float cz = Math.Clamp(position.Z, Min.Z, Max.Z);
        float dx = position.X - cx, dz = position.Z - cz;
        // A point exactly on the radius counts as overlapping.
        return dx * dx + dz * dz <= radius * radius;
    }

    /// <summary>Pushes a capsule (XZ circle + vertical span) out of this box. Returns true
    /// if it overlapped and was moved; `normal` is the direction pushed (XZ only).</summary>
    public bool ResolveCircle(ref Vector3 position, float radius, float height, out Vector3 normal)
    {
        normal = Vector3.Zero;
        // The vertical span is position.Y to Y + height; touching either face counts as separated.
        if (position.Y >= Max.Y || position.Y + height <= Min.Y) return false;   // vertically separated
        float cx = Math.Clamp(position.X, Min.X, Max.X);
        float cz = Math.Clamp(position.Z, Min.Z, Max.Z);
        float dx = position.X - cx, dz = position.Z - cz;
        float distSq = dx * dx + dz * dz;
        if (distSq > radius * radius) return false;
        // The centre lies outside the footprint: push along the shortest XZ line to the box.
        if (distSq > 1e-8f)
        {
            float dist = MathF.Sqrt(distSq);
            normal = new Vector3(dx / dist, 0f, dz / dist);
            float push = radius - dist;
            position += normal * push;
        }
        else
        {
            // Center is inside the box's XZ footprint; eject through the nearest face.
            float toMinX = position.X - (Min.X - radius), toMaxX = (Max.X + radius) - position.X;
            float toMinZ = position.Z - (Min.Z - radius), toMaxZ = (Max.Z + radius) - position.Z;
            // On ties the order X-min, X-max, Z-min, Z-max decides the exit face.
            float best = MathF.Min(MathF.Min(toMinX, toMaxX), MathF.Min(toMinZ, toMaxZ));
            if (best == toMinX) { normal = new Vector3(-1, 0, 0); position.X = Min.X - radius; }
            else if (best == toMaxX) { normal = new Vector3(1, 0, 0); position.X = Max.X + radius; }
            else if (best == toMinZ) { normal = new Vector3(0, 0, -1); position.Z = Min.Z - radius; }
            else { normal = new Vector3(0, 0, 1); position.Z = Max.Z + radius; }
        }
        // A move out of a nearby box may push into another; the caller has to handle that.
        return true;
    }
}
