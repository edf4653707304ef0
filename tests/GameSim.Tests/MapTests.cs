/*
 * Builds small voxel grids, writes them as .vox or .qb files and checks what VoxMap.Load and
 * VoxWorld.Apply make of them. Stone merges into solid boxes, exact marker colours become named
 * markers, and damaged files throw InvalidDataException. A loaded map sets the world's walls,
 * heights, spawns, touchdown, landing zones and pvp zone.
 */
using System.Numerics;

namespace GameSim.Tests;

public class MapTests
{
    static readonly (byte, byte, byte) Spawn1 = (255, 0, 255), Spawn2 = (128, 0, 255), Goal1 = (0, 100, 255),
        Goal2 = (255, 40, 40), Ray1 = (0, 255, 0), Ball = (255, 220, 0), Pvp = (255, 120, 0);

    [Fact]
    public void Vox_FloorBecomesOneMergedSolid_AndMarkerColoursBecomeMarkers()
    {
        var grid = new VoxelGrid(4, 2, 4).Fill(0, 3, 0, 0, 3, VoxelGrid.Stone).Fill(0, 0, 1, 0, 0, Spawn1).Fill(3, 3, 1, 3, 3, Ball);

        var (solids, markers) = VoxMap.Load(grid.WriteVox());

        var floor = Assert.Single(solids);
        // A voxel is 0.4 m and the grid is centred on X and Z, so four columns span (0-2)*0.4 =
        // -0.8 to 0.8; the bottom layer sits from -2 to -1.6.
        Assert.Equal(new Aabb(new Vector3(-0.8f, -2f, -0.8f), new Vector3(0.8f, -1.6f, 0.8f)), floor.Box);
        Assert.Equal((120, 120, 120), (floor.R, floor.G, floor.B));
        Assert.Equal(new[] { "spawn1", "ball" }, markers.Select(m => m.Kind));
        Assert.Equal(new Aabb(new Vector3(-0.8f, -1.6f, -0.8f), new Vector3(-0.4f, -1.2f, -0.4f)), markers[0].Box);
        Assert.Equal(new Aabb(new Vector3(0.4f, -1.6f, 0.4f), new Vector3(0.8f, -1.2f, 0.8f)), markers[1].Box);
    }

    [Fact]
    public void Qb_RawAndRle_GiveTheSameBoxes()
    {
        var grid = new VoxelGrid(4, 2, 3).Fill(0, 3, 0, 0, 2, VoxelGrid.Stone).Fill(1, 1, 1, 1, 1, Ball).Fill(3, 3, 1, 2, 2, Spawn2);

        var raw = VoxMap.Load(grid.WriteQb(rle: false));
        var rle = VoxMap.Load(grid.WriteQb(rle: true));

        // Three rows in Z span (0-1.5)*0.4 = -0.6 to 0.6, and the stone layer merges into one box.
        Assert.Equal(new Aabb(new Vector3(-0.8f, -2f, -0.6f), new Vector3(0.8f, -1.6f, 0.6f)), Assert.Single(raw.Solids).Box);
        Assert.Equal(new[] { "ball", "spawn2" }, raw.Markers.Select(m => m.Kind));
        Assert.Equal(raw.Solids, rle.Solids);
        Assert.Equal(raw.Markers, rle.Markers);
    }

    [Theory]
    [InlineData("magic")]
    [InlineData("chunk size")]
    [InlineData("voxel count")]
    [InlineData("qb run")]
    public void BrokenFiles_ThrowInvalidData(string fault)
    {
        var grid = new VoxelGrid(2, 1, 2).Fill(0, 1, 0, 0, 1, VoxelGrid.Stone);
        string path = fault == "qb run" ? grid.WriteQb(rle: true) : grid.WriteVox();
        var bytes = File.ReadAllBytes(path);
        switch (fault)
        {
            case "magic": bytes[0] = (byte)'W'; break;
            // The file header is 8 bytes and MAIN's id and two sizes add 12 more, so SIZE starts
            // at 20 and its content-size field sits at 24.
            case "chunk size": BitConverter.GetBytes(1 << 20).CopyTo(bytes, 20 + 4); break;        // SIZE
            // The SIZE chunk takes 12 header bytes plus 12 content bytes, so XYZI starts at 44 and
            // its voxel count, after XYZI's 12-byte chunk header, sits at 56.
            case "voxel count": BitConverter.GetBytes(1000).CopyTo(bytes, 20 + 24 + 12); break;    // XYZI
            // Each two-cell stone slice is written as 2, 2, colour, 6, so 12 bytes from the end is
            // the final run's count; it is raised to 3, past the slice's two cells.
            case "qb run": BitConverter.GetBytes(3u).CopyTo(bytes, bytes.Length - 12); break;       // last run's length
        }
        File.WriteAllBytes(path, bytes);

        Assert.Throws<InvalidDataException>(() => VoxMap.Load(path));
    }

    [Fact]
    public void ThinMarkersAreRaised_AndAColourOneStepOffIsAWall()
    {
        var grid = new VoxelGrid(8, 1, 1).Fill(0, 0, 0, 0, 0, Goal1).Fill(2, 2, 0, 0, 0, Ray1)
            .Fill(4, 4, 0, 0, 0, Pvp).Fill(6, 6, 0, 0, 0, (255, 0, 254));

        var (solids, markers) = VoxMap.Load(grid.WriteVox());

        // A single voxel would be 0.4 high, so these markers are raised to the heights asserted
        // here.
        Assert.Equal(new[] { ("goal1", 2.4f), ("ray1", 2.8f), ("pvp", 8f) },
            markers.Select(m => (m.Kind, MathF.Round(m.Box.Max.Y - m.Box.Min.Y, 3))));
        Assert.Equal((255, 0, 254), (Assert.Single(solids).R, solids[0].G, solids[0].B));
    }

    /// <summary>A 20 x 10 floor with both goals, the ball and both spawns on it.</summary>
    internal static VoxelGrid Arena() => new VoxelGrid(20, 2, 10).Fill(0, 19, 0, 0, 9, VoxelGrid.Stone)
        .Fill(0, 0, 1, 5, 5, Goal1).Fill(19, 19, 1, 5, 5, Goal2).Fill(10, 10, 1, 5, 5, Ball)
        .Fill(3, 3, 1, 1, 1, Spawn1).Fill(16, 16, 1, 8, 8, Spawn2);

    [Fact]
    public void Apply_SetsWallsHeightsSpawnsAndTouchdown_AndABadFileLeavesTheWorldAlone()
    {
        var world = Sim.World(Vector3.Zero, Vector3.Zero);
        var arena = Arena();

        var result = VoxWorld.Apply(world, arena.WriteVox());

        Assert.NotNull(result);
        Assert.Equal(result.Solids.Select(s => s.Box), world.Walls);
        Assert.Equal(-6f, world.KillY);
        Assert.Equal(-60f, world.GroundY);
        // Spawn1's cell (3, 1, 1) gives x = (3-10)*0.4+0.2 = -2.6, y = -2+0.4 = -1.6 and z =
        // (1-5)*0.4+0.2 = -1.4.
        Sim.Near(arena.Floor(3, 1, 1), world.Players[1].Position);
        Sim.Near(arena.Floor(16, 1, 8), world.Players[2].SpawnPosition);
        Assert.NotNull(world.Touchdown);
        Sim.Near(arena.Floor(10, 1, 5) + new Vector3(0f, 0.22f, 0f), world.Touchdown.FumbiPos);

        var touchdown = world.Touchdown;
        // Three arbitrary bytes are not a valid map, so Apply returns null; the checks after it
        // show the touchdown, walls and kill height left unchanged.
        Assert.Null(VoxWorld.Apply(world, VoxelGrid.Save(new byte[] { 1, 2, 3 }, ".vox")));
        Assert.Same(touchdown, world.Touchdown);
        Assert.Equal(result.Solids.Count, world.Walls.Count);
        Assert.Equal(-6f, world.KillY);
    }

    [Theory]
    [InlineData(-1.4f, true)]
    [InlineData(-1.8f, false)]
    public void ASpawnMarker_IsAlsoItsTeamsLandingZone_WidenedBy1Point5(float offsetX, bool inside)
    {
        var world = Sim.World(Vector3.Zero, Vector3.Zero);
        var arena = Arena();
        VoxWorld.Apply(world, arena.WriteVox());
        var intruder = world.Players[2];
        // The spawn1 cell's west edge is at -2.6-0.2 = -2.8. Offsets of 1.4 and 1.8 put the
        // intruder just inside and just outside the zone widened by 1.5, which reaches -4.3.
        intruder.Position = arena.Floor(3, 1, 1) + new Vector3(offsetX - 0.2f, 0f, 0f);

        world.Run(1);

        Assert.Equal(inside ? 1 : 0, intruder.Deaths);
        Assert.Equal(0, world.Players[1].Deaths);
    }

    [Theory]
    [InlineData(-1.7f, true)]
    [InlineData(1.1f, false)]
    public void PvpZone_MeleeLandsOnlyWhenBothStandInside(float victimX, bool lands)
    {
        // The pvp marker covers cells x 0..9, so the zone runs from x = -4 to 0. The attacker at
        // -0.3 is inside, and the victim at -1.7 or 1.1 is inside or outside.
        var grid = new VoxelGrid(20, 2, 5).Fill(0, 19, 0, 0, 4, VoxelGrid.Stone).Fill(0, 9, 1, 0, 4, Pvp);
        var world = Sim.World(new Vector3(-0.3f, -1.6f, 0f), new Vector3(victimX, -1.6f, 0f));
        VoxWorld.Apply(world, grid.WriteVox());
        // The two yaws turn the players toward each other along X.
        world.Players[1].FacingYaw = MathF.Atan2(victimX, 0f);
        world.Players[2].FacingYaw = MathF.Atan2(-victimX, 0f);

        world.Run(1, (1, Sim.Input(Buttons.Attack)));
        world.Run(30);

        Assert.Equal(lands, world.Players[2].Hp < SimConfig.MaxHp);
    }
}
