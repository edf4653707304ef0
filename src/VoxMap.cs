using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;

namespace GameSim;

/// <summary>
/// Carrega mapas MagicaVoxel (.vox, ou .qb) e converte em caixas AABB para colisão.
/// Cada voxel sólido vira um pedaço (greedy mesh: funde voxels do mesmo cor em
/// caixas maiores, pra não ter milhares de AABBs no mapa).
///
/// Convenção de cores (pra marcar spawn/objetivos no próprio mapa): ver MarkerColors.
/// Voxels dessas cores viram marcadores em vez de obstáculos.
///
/// Formato .vox (subset): cabeçalho VOX+versão; depois chunks tipo IFF:
///   "SIZE" (int32 x3) define tamanho; "XYZI" (int32 nº + [x y z cor])
///   define voxels; opcional "RGBA" 256×4 bytes define paleta.
/// O .vox usa eixo Z como vertical; a conversão pro nosso
/// espaço (Y vertical) acontece em ParseVox.
/// </summary>
public static class VoxMap
{
    public sealed record Solid(Aabb Box, byte R, byte G, byte B);
    public sealed record Marker(string Kind, Aabb Box);

    public static (List<Solid> Solids, List<Marker> Markers) Load(string path, float voxelSize = 0.4f, float baseY = -2f)
    {
        byte[] data = File.ReadAllBytes(path);
        // The extension check ignores case. Any file that does not end in .qb is parsed as .vox.
        var (grid, sx, sy, sz) = path.EndsWith(".qb", StringComparison.OrdinalIgnoreCase) ? ParseQb(data) : ParseVox(data);
        return BuildBoxes(grid, sx, sy, sz, voxelSize, baseY);
    }

    private static (Dictionary<(int, int, int), (byte R, byte G, byte B)> Grid, int Sx, int Sy, int Sz) ParseVox(byte[] b)
    {
        // The first 8 bytes are the "VOX " magic and the version. Chunks start at offset 8.
        if (b.Length < 8 || b[0] != 'V' || b[1] != 'O' || b[2] != 'X' || b[3] != ' ') throw new InvalidDataException("não é um arquivo .vox");
        var grid = new Dictionary<(int, int, int), (byte, byte, byte)>();
        int sx = 0, sy = 0, sz = 0;
        var raw = new List<(byte X, byte Y, byte Z, byte Idx)>();
        var pal = DefaultVoxPalette();

        int pos = 8;
        while (pos + 12 <= b.Length)
        {
            string id = Encoding.ASCII.GetString(b, pos, 4);
            int numBytes = BitConverter.ToInt32(b, pos + 4);
            // Each chunk header is 12 bytes: a 4-byte id, the content size, and the children size.
            // The content starts right after it.
            int data = pos + 12;
            // The content size is checked against the bytes left before anything is read. A bad
            // size throws here instead of reading past the end of the array.
            if (numBytes < 0 || numBytes > b.Length - data) throw new InvalidDataException("chunk .vox com tamanho inválido");
            switch (id)
            {
                case "SIZE":
                    // Only the first SIZE counts. A file with several models keeps the size of the
                    // first one.
                    if (sx == 0) { sx = BitConverter.ToInt32(b, data); sy = BitConverter.ToInt32(b, data + 4); sz = BitConverter.ToInt32(b, data + 8); }
                    break;
                case "XYZI":
                    int n = BitConverter.ToInt32(b, data);
                    // Only the first XYZI is read, so it matches the first SIZE. Later models are
                    // skipped.
                    if (raw.Count == 0)
                    {
                        // Each voxel takes 4 bytes after the 4-byte count. A count that does not
                        // fit in the remaining bytes is rejected before the loop runs.
                        if (n < 0 || n > (b.Length - data - 4) / 4) throw new InvalidDataException("chunk XYZI com contagem inválida");
                        for (int i = 0; i < n; i++)
                        {
                            int off = data + 4 + i * 4;
                            raw.Add((b[off], b[off + 1], b[off + 2], b[off + 3]));
                        }
                    }
                    break;
                case "RGBA":
                    // The check requires 255 entries of 4 bytes before any read.
                    if (b.Length - data < 255 * 4) throw new InvalidDataException("chunk RGBA incompleto");
                    // RGBA entry i goes to palette index i+1. Index 0 keeps the default grey, and
                    // the 256th entry in the file is never read. Alpha is dropped.
                    for (int i = 0; i < 255; i++) pal[i + 1] = (b[data + i * 4], b[data + i * 4 + 1], b[data + i * 4 + 2]);
                    break;
            }
            pos = data + numBytes;
            // MAIN is only a wrapper. Its own content is empty and its children follow right after
            // the 12-byte header, so parsing continues at data and steps into the children instead
            // of skipping past them.
            if (id == "MAIN") pos = data;
        }

        // troca Y<->Z: no .vox Z é vertical, no nosso espaço é Y
        foreach (var (x, y, z, idx) in raw)
            grid[(x, z, y)] = pal[idx];
        // The sizes are swapped the same way as the cells. The returned Sy is the .vox Z extent,
        // so it matches the Y<->Z swap above.
        return (grid, sx, sz, sy);
    }

    private static (byte R, byte G, byte B)[] DefaultVoxPalette()
    {
        var p = new (byte, byte, byte)[256];
        for (int i = 0; i < 256; i++) p[i] = (200, 200, 200);
        return p;
    }

    /// <summary>
    /// Parser do formato .qb. Convenções usadas:
    ///   - cabeçalho: versão, colorFormat, orientação do eixo Z, compressão, visibilityMaskEncoded, nº de matrizes;
    ///   - cada matriz: nome, tamanho (x, y, z) e posição (x, y, z);
    ///   - cada fatia Z guarda sizeX x sizeY voxels;
    ///   - armazenamento pode ser raw (compressão 0) ou RLE: 2 = run (len + cor), 6 = fim da fatia, qualquer outro valor é a própria cor;
    ///   - voxels com alpha 0 são vazios;
    ///   - coordenadas absolutas: usamos minX..minZ como origem (a caixa do modelo no editor pode começar em negativo);
    ///   - colorFormat 0 => bytes R,G,B; senão B,G,R.
    /// </summary>
    private static (Dictionary<(int, int, int), (byte R, byte G, byte B)> Grid, int Sx, int Sy, int Sz) ParseQb(byte[] b)
    {
        int pos = 0;
        // Reads an unsigned little-endian 32-bit value and moves pos forward by 4.
        uint ReadU() { var v = BitConverter.ToUInt32(b, pos); pos += 4; return v; }
        ReadU(); // version
        uint colorFmt = ReadU();
        ReadU(); // orientação do eixo Z
        uint storage = ReadU(); // 0 = raw, senão RLE
        ReadU(); // visibilityMaskEncoded
        uint numMatrices = ReadU();

        var grid = new Dictionary<(int, int, int), (byte, byte, byte)>();
        int minX = int.MaxValue, minY = int.MaxValue, minZ = int.MaxValue, maxX = int.MinValue, maxY = int.MinValue, maxZ = int.MinValue;

        for (int m = 0; m < numMatrices; m++)
        {
            // The name length is a single byte, so a name is at most 255 bytes.
            int nameLen = b[pos++]; // nome da matriz; sem uso aqui
            pos += nameLen;
            int sizeX = (int)ReadU(), sizeY = (int)ReadU(), sizeZ = (int)ReadU();
            // Sizes above int.MaxValue turn negative in the cast and are rejected here.
            if (sizeX < 0 || sizeY < 0 || sizeZ < 0) throw new InvalidDataException("tamanho de matriz .qb inválido");
            int px = BitConverter.ToInt32(b, pos); pos += 4;
            int py = BitConverter.ToInt32(b, pos); pos += 4;
            int pz = BitConverter.ToInt32(b, pos);

            void Put(int cb, int cc, int cd, uint color)
            {
                // alpha 0 = voxel vazio
                if (((color >> 24) & 0xFF) == 0) return;
                // colorFmt 0 = R,G,B; senão B,G,R
                var (r, g, blue) = colorFmt == 0 ? ((byte)(color & 0xFF), (byte)((color >> 8) & 0xFF), (byte)((color >> 16) & 0xFF))
                                                : ((byte)((color >> 16) & 0xFF), (byte)((color >> 8) & 0xFF), (byte)(color & 0xFF));
                // Matrix position plus local offset gives a shared absolute coordinate. Matrices
                // that overlap overwrite each other's cells, and the last one written wins.
                int x = px + cb, y = py + cc, z = pz + cd;
                grid[(x, y, z)] = (r, g, blue);
                minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
                minZ = Math.Min(minZ, z); maxZ = Math.Max(maxZ, z);
            }

            // Skips pz, which was read above without moving pos forward.
            pos += 4;
            if (storage == 0) // raw
            {
                // slices = sizeZ, cada slice sizeX(col) x sizeY(linha)
                for (int cd = 0; cd < sizeZ; cd++)
                    for (int cc = 0; cc < sizeY; cc++)
                        for (int cb = 0; cb < sizeX; cb++)
                            Put(cb, cc, cd, ReadU());
            }
            else // RLE
            {
                for (int sliceZ = 0; sliceZ < sizeZ; sliceZ++)
                {
                    // pixelIdx restarts for every slice. An RLE slice ends only at code 6.
                    long pixelIdx = 0;
                    // Computed as long so that sizeX*sizeY cannot overflow int.
                    long sliceLen = (long)sizeX * sizeY;
                    while (true)
                    {
                        uint act = ReadU();
                        if (act == 6) break; // fim da fatia
                        if (act == 2) // run: len voxels com a mesma cor
                        {
                            uint len = ReadU();
                            uint color = ReadU();
                            // A run may not go past the end of the slice. For example, with
                            // sliceLen 16 and pixelIdx 10, len must be 6 or less.
                            if (len > sliceLen - pixelIdx) throw new InvalidDataException("run RLE ultrapassa a fatia .qb");
                            // The index inside the slice is row-major in X. For example, with
                            // sizeX 4, pixelIdx 9 maps to column 1, row 2.
                            for (long i = 0; i < len; i++) { Put((int)(pixelIdx % sizeX), (int)(pixelIdx / sizeX), sliceZ, color); pixelIdx++; }
                        }
                        else
                        {
                            // qualquer outro valor é a própria cor
                            if (pixelIdx >= sliceLen) throw new InvalidDataException("voxel RLE ultrapassa a fatia .qb");
                            Put((int)(pixelIdx % sizeX), (int)(pixelIdx / sizeX), sliceZ, act);
                            pixelIdx++;
                        }
                    }
                }
            }
        }

        // renormaliza: origem em (0,0,0) (a caixa do modelo no editor pode começar em negativo)
        var normalized = new Dictionary<(int, int, int), (byte, byte, byte)>();
        // Shifts every cell so the smallest coordinate becomes 0. For example, with minX -3, cell
        // x -3 becomes 0 and x 2 becomes 5.
        foreach (var (k, col) in grid) normalized[(k.Item1 - minX, k.Item2 - minY, k.Item3 - minZ)] = col;
        return (normalized, maxX - minX + 1, maxY - minY + 1, maxZ - minZ + 1);
    }

    /// <summary>
    /// Greedy meshing: pra cada voxel sólido ainda não consumido, estende uma caixa
    /// em X, depois em Z, depois em Y (para cima) — cada extensão só aceita voxels
    /// da mesma cor e ainda não consumidos. Resultado: blocos retangulares grandes
    /// em vez de um AABB por voxel.
    ///
    /// A célula (x, y, z) ocupa [ToWorld(x, y, z), ToWorld(x + 1, y + 1, z + 1)]:
    /// X e Z centrados no mapa, Y a partir de baseY; associação limpa 1:1 entre
    /// célula do mapa e caixa de colisão.
    /// </summary>
    private static (List<Solid> Solids, List<Marker> Markers) BuildBoxes(
        Dictionary<(int X, int Y, int Z), (byte R, byte G, byte B)> grid,
        int sx, int sy, int sz, float voxelSize, float baseY)
    {
        // X and Z are centred on the map and Y starts at baseY. For example, with sx 10 and
        // voxelSize 0.4, x 0 maps to -2.0 and x 10 maps to 2.0. With baseY -2, y 0 maps to -2.
        Vector3 ToWorld(int x, int y, int z) =>
            new(
                (x - sx / 2f) * voxelSize,
                baseY + y * voxelSize,
                (z - sz / 2f) * voxelSize);

        var consumed = new HashSet<(int, int, int)>();
        var solids = new List<Solid>();
        var markers = new List<Marker>();

        // ordem determinística (Y, depois Z, depois X) pra ser reproduzível
        foreach (var cell in grid.Keys.OrderBy(k => k.Y).ThenBy(k => k.Z).ThenBy(k => k.X))
        {
            // A cell already inside an earlier box is skipped, so no two boxes ever share a cell.
            if (consumed.Contains(cell)) continue;

            var (r, g, b) = grid[cell];
            int x0 = cell.X, y0 = cell.Y, z0 = cell.Z;
            int x1 = x0, y1 = y0, z1 = z0;

            // helper: cada extensão testa se o vizinho tem a mesma cor e está livre
            bool Same(int x, int y, int z) =>
                grid.TryGetValue((x, y, z), out var c) && c == (r, g, b) && !consumed.Contains((x, y, z));

            // 1) estende em X enquanto o vizinho tiver mesma cor
            while (Same(x1 + 1, y0, z0)) x1++;

            // 2) estende em Z (pra frente) — exige a fileira inteira ter a mesma cor
            while (true)
            {
                // At this point y1 still equals y0, so only one row is checked for each step in Z.
                bool ok = true;
                for (int y = y0; y <= y1 && ok; y++)
                    for (int x = x0; x <= x1 && ok; x++)
                        ok = Same(x, y, z1 + 1);
                if (!ok) break;
                z1++;
            }

            // 3) sobe (Y+) — camada inteira x0..x1 × z0..z1 ainda pintada da mesma cor
            while (true)
            {
                bool ok = true;
                for (int x = x0; x <= x1 && ok; x++)
                    for (int z = z0; z <= z1 && ok; z++)
                        ok = Same(x, y1 + 1, z);
                if (!ok) break;
                y1++;
            }

            // marca tudo que foi absorvido pela caixa como consumido
            for (int y = y0; y <= y1; y++)
                for (int z = z0; z <= z1; z++)
                    for (int x = x0; x <= x1; x++)
                        consumed.Add((x, y, z));

            Vector3 min = ToWorld(x0, y0, z0);
            Vector3 max = ToWorld(x1 + 1, y1 + 1, z1 + 1);
            var box = new Aabb(min, max);

            // Marker cells are merged like walls, so a patch of one marker colour gives one marker
            // box, not one per voxel.
            string markerKind = ColorToMarker((r, g, b));
            if (markerKind is null)
                solids.Add(new Solid(box, r, g, b));
            else
            {
                // goal1/goal2: marcador fino (menos de 1 de altura) vira uma zona de 2.4 de altura
                if ((markerKind == "goal1" || markerKind == "goal2") && max.Y - min.Y < 1f)
                {
                    // Only max.Y changes. The zone still starts at the marker's floor.
                    max.Y = min.Y + 2.4f;
                    box = new Aabb(min, max);
                }
                // ray1/ray2: marcador fino vira uma zona de 2.8 de altura
                if ((markerKind == "ray1" || markerKind == "ray2") && max.Y - min.Y < 1f)
                {
                    max.Y = min.Y + 2.8f;
                    box = new Aabb(min, max);
                }
                // PvP: marcador fino vira uma zona alta (8m)
                if (markerKind == "pvp" && max.Y - min.Y < 1f)
                {
                    // A thin pvp marker is raised to 8 above its floor. Marker boxes are never
                    // added to solids, so they do not block movement.
                    max.Y = min.Y + 8f;
                    box = new Aabb(min, max);
                }
                markers.Add(new Marker(markerKind, box));
            }
        }

        return (solids, markers);
    }

    // cores combinadas em editor; recomendo adicionar esses swatches logo no início do arquivo .vox pra todo mundo usar a mesma convenção
    private static readonly (byte R, byte G, byte B, string Kind)[] MarkerColors =
    {
        (255, 0, 255, "spawn1"),
        (128, 0, 255, "spawn2"),
        (0, 100, 255, "goal1"),
        (255, 40, 40, "goal2"),
        (0, 255, 0, "ray1"),
        (0, 160, 0, "ray2"),
        (255, 220, 0, "ball"),
        // laranja: zona PvP
        (255, 120, 0, "pvp"),
    };

    /// <summary>
    /// Matching is exact on R, G and B. A colour even one step away from an entry is treated as a
    /// wall. If no entry matches, the result is null, and the cell becomes a Solid.
    /// </summary>
    internal static string? ColorToMarker((byte R, byte G, byte B) c)
    {
        foreach (var (r, g, b, kind) in MarkerColors)
            if (c.R == r && c.G == g && c.B == b) return kind;
        return null;
    }
}
