/*
 * Shared test helpers build worlds with numbered players, make input commands, step the world a
 * fixed number of times or until a condition holds, and compare vectors within a tolerance.
 * VoxelGrid holds cells placed in sim axes and writes them out as .vox or .qb files for VoxMap
 * tests.
 */
using System.Numerics;
using System.Text;

namespace GameSim.Tests;

static class Sim
{
    public static SimWorld World(params Vector3[] spawns)
    {
        var world = new SimWorld();
        // Player ids start at 1 in spawn order, so the first spawn is player 1.
        for (int i = 0; i < spawns.Length; i++) world.AddPlayer(i + 1, spawns[i]);
        return world;
    }

    public static InputCommand Input(Buttons pressed = Buttons.None, Buttons held = Buttons.None,
                                     float moveX = 0f, float moveZ = 0f, Vector3 aim = default) =>
        new() { Pressed = pressed, Held = held, MoveX = moveX, MoveZ = moveZ, AimX = aim.X, AimY = aim.Y, AimZ = aim.Z };

    /// <summary>Steps the world `ticks` times with the same inputs each tick.</summary>
    public static void Run(this SimWorld world, int ticks, params (int Id, InputCommand Input)[] inputs)
    {
        // The map is built once and reused, so Pressed buttons repeat on every tick of the run;
        // ToDictionary throws on a repeated id.
        var map = inputs.ToDictionary(i => i.Id, i => i.Input);
        for (int t = 0; t < ticks; t++) world.Step(map);
    }

    /// <summary>Steps until `done` holds, at most `maxTicks` times; returns whether it held.</summary>
    public static bool RunUntil(this SimWorld world, Func<bool> done, int maxTicks, params (int Id, InputCommand Input)[] inputs)
    {
        var map = inputs.ToDictionary(i => i.Id, i => i.Input);
        // done is checked before each step and once more for the result, so a condition that is
        // already true runs no ticks.
        for (int t = 0; t < maxTicks && !done(); t++) world.Step(map);
        return done();
    }

    public static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-3f) =>
        Assert.True(Vector3.Distance(expected, actual) <= tolerance, $"expected {expected}, got {actual}");
}

/// <summary>A voxel grid in sim axes (Y up), written out as the .vox and .qb files VoxMap reads.</summary>
sealed class VoxelGrid(int sx, int sy, int sz)
{
    public static readonly (byte R, byte G, byte B) Stone = (120, 120, 120);
    /// <summary>
    /// Cells are keyed by sim coordinates, and a later Fill overwrites the colour already in a
    /// cell.
    /// </summary>
    public readonly Dictionary<(int X, int Y, int Z), (byte R, byte G, byte B)> Cells = new();

    public VoxelGrid Fill(int x0, int x1, int y, int z0, int z1, (byte, byte, byte) color)
    {
        for (int x = x0; x <= x1; x++)
            for (int z = z0; z <= z1; z++) Cells[(x, y, z)] = color;
        return this;
    }

    /// <summary>The centre of a cell's floor in world space, as VoxMap places it (0.4 voxels, base -2).</summary>
    public Vector3 Floor(int x, int y, int z) => new((x - sx / 2f) * 0.4f + 0.2f, -2f + y * 0.4f, (z - sz / 2f) * 0.4f + 0.2f);

    public string WriteVox()
    {
        // XYZI colour indices are a colour's list position plus one, while RGBA entry i holds
        // palette[i], so index k reads RGBA entry k - 1.
        var palette = Cells.Values.Distinct().ToList();
        var body = new MemoryStream();
        var w = new BinaryWriter(body);
        void Chunk(string id, Action<BinaryWriter> content)
        {
            var c = new MemoryStream();
            content(new BinaryWriter(c));
            // Each chunk is written as its id, its content length, a zero child length, then the
            // content.
            w.Write(Encoding.ASCII.GetBytes(id)); w.Write((int)c.Length); w.Write(0); w.Write(c.ToArray());
        }
        // .vox is Z-up: sim (x, y, z) is stored as (x, z, y).
        Chunk("SIZE", c => { c.Write(sx); c.Write(sz); c.Write(sy); });
        Chunk("XYZI", c =>
        {
            c.Write(Cells.Count);
            // Coordinates and colour index are single bytes, so cells need byte-sized coordinates
            // and the palette at most 255 colours.
            foreach (var ((x, y, z), color) in Cells)
                c.Write(new[] { (byte)x, (byte)z, (byte)y, (byte)(palette.IndexOf(color) + 1) });
        });
        Chunk("RGBA", c =>
        {
            for (int i = 0; i < 256; i++)
            {
                // Unused palette slots are written black and opaque.
                var (r, g, b) = i < palette.Count ? palette[i] : ((byte)0, (byte)0, (byte)0);
                c.Write(new[] { r, g, b, (byte)255 });
            }
        });
        var file = new MemoryStream();
        var f = new BinaryWriter(file);
        f.Write(Encoding.ASCII.GetBytes("VOX ")); f.Write(150);
        // MAIN has no content of its own; every chunk is its child, and the child size is the body
        // length.
        f.Write(Encoding.ASCII.GetBytes("MAIN")); f.Write(0); f.Write((int)body.Length); f.Write(body.ToArray());
        return Save(file.ToArray(), ".vox");
    }

    public string WriteQb(bool rle)
    {
        var file = new MemoryStream();
        var w = new BinaryWriter(file);
        // The fourth header word is 1 for RLE and 0 for raw.
        foreach (var v in new uint[] { 0x0101, 0, 0, rle ? 1u : 0u, 0, 1 }) w.Write(v);
        w.Write((byte)1); w.Write((byte)'m');
        w.Write(sx); w.Write(sy); w.Write(sz); w.Write(0); w.Write(0); w.Write(0);
        // Cells go out slice by slice in z, then row by row in y and x, packed with red in the low
        // byte and full alpha; empty cells are 0.
        for (int z = 0; z < sz; z++)
        {
            var slice = new List<uint>();
            for (int y = 0; y < sy; y++)
                for (int x = 0; x < sx; x++)
                    slice.Add(Cells.TryGetValue((x, y, z), out var c) ? c.R | (uint)c.G << 8 | (uint)c.B << 16 | 0xFF000000u : 0u);
            if (!rle) { slice.ForEach(w.Write); continue; }
            for (int i = 0; i < slice.Count;)
            {
                int run = 1;
                while (i + run < slice.Count && slice[i + run] == slice[i]) run++;
                // A lone value is written as it is; a longer run becomes the word 2, the count and
                // the value, and the word 6 closes each slice.
                if (run == 1) w.Write(slice[i]);
                else { w.Write(2u); w.Write((uint)run); w.Write(slice[i]); }
                i += run;
            }
            w.Write(6u);
        }
        return Save(file.ToArray(), ".qb");
    }

    public static string Save(byte[] bytes, string extension)
    {
        // A fresh GUID in the name keeps temp files from colliding between tests.
        var path = Path.Combine(Path.GetTempPath(), $"gamesim-{Guid.NewGuid():N}{extension}");
        File.WriteAllBytes(path, bytes);
        return path;
    }
}
