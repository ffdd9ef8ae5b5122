using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zensaren.PointClouds;

/// <summary>
/// A cloud indexed on disk (see <see cref="Indexer"/>): <c>points.bin</c> holds one block a node,
/// <c>meta.json</c> what the cloud is and where each node's block starts. meta.json is written
/// last, so a folder without it is an indexing that did not finish, and is not opened.
///
/// A node is named "r" and then one octant digit a level (bit 4 = x, 2 = y, 1 = z the upper half).
/// Its points are quantised: a coordinate is Min + q·Step.
/// </summary>
public sealed class PointStore
{
    const int PointBytes = 18;

    static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    public PointStore(string dir) => Dir = dir;

    [JsonConstructor]
    private PointStore() => Dir = "";

    /// <summary>The store's folder.</summary>
    [JsonIgnore]
    public string Dir { get; private set; }

    public string Format { get; init; } = "";
    public long Points { get; init; }
    /// <summary>The lower corner of the root cube, and its edge.</summary>
    public double[] Min { get; init; } = new double[3];
    public double Size { get; init; }
    /// <summary>The quantisation step on each axis.</summary>
    public double[] Step { get; init; } = new double[3];
    /// <summary>The points' own box: min x, y, z then max x, y, z.</summary>
    public double[] Bounds { get; init; } = new double[6];
    public bool HasColor { get; init; }
    public bool HasIntensity { get; init; }
    public bool HasClassification { get; init; }
    public ushort IntensityMin { get; init; }
    public ushort IntensityMax { get; init; }
    /// <summary>How many points each of the 256 classes holds.</summary>
    public long[] Classes { get; init; } = new long[256];
    public string? Crs { get; init; }
    public string? CrsText { get; init; }
    public string? Units { get; init; }
    public IReadOnlyList<string> Notes { get; init; } = [];
    public List<Node> Nodes { get; init; } = [];
    /// <summary>The source file's length and the key it was indexed under.</summary>
    public long SourceLength { get; init; }
    public string SourceKey { get; init; } = "";

    /// <summary>A node: its name, where its block starts in points.bin, and its points.</summary>
    public sealed record Node(string Name, long Offset, int Count);

    private Dictionary<string, Node>? _byName;

    public Node? Get(string name) =>
        (_byName ??= Nodes.ToDictionary(n => n.Name)).GetValueOrDefault(name);

    /// <summary>A node's cube in the cloud's coordinates: its lower corner and its edge, halved at
    /// each level of its name.</summary>
    public (double x, double y, double z, double size) CubeOf(string name)
    {
        double x = Min[0], y = Min[1], z = Min[2], size = Size;
        for (int i = 1; i < name.Length; i++)
        {
            size /= 2;
            int oct = name[i] - '0';
            if ((oct & 4) != 0) x += size;
            if ((oct & 2) != 0) y += size;
            if ((oct & 1) != 0) z += size;
        }
        return (x, y, z, size);
    }

    /// <summary>A node's points, read from its block.</summary>
    public Block Read(string name)
    {
        var node = Get(name) ?? throw new PointCloudException($"The cloud has no node {name}.");
        var bytes = new byte[node.Count * PointBytes];
        using (var f = File.OpenHandle(Path.Combine(Dir, "points.bin")))
            RandomAccess.Read(f, bytes, node.Offset);
        return new Block(this, node.Count, bytes);
    }

    /// <summary>One node's block: x, y, z as int32 interleaved, then r, g, b bytes, then intensity
    /// as uint16, then the class byte.</summary>
    public sealed class Block(PointStore store, int count, byte[] bytes)
    {
        public int Count => count;
        int Q(int i, int axis) => BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(12 * i + 4 * axis));
        public double X(int i) => store.Min[0] + Q(i, 0) * store.Step[0];
        public double Y(int i) => store.Min[1] + Q(i, 1) * store.Step[1];
        public double Z(int i) => store.Min[2] + Q(i, 2) * store.Step[2];
        public byte R(int i) => bytes[12 * count + 3 * i];
        public byte G(int i) => bytes[12 * count + 3 * i + 1];
        public byte B(int i) => bytes[12 * count + 3 * i + 2];
        public int Intensity(int i) => BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(15 * count + 2 * i));
        public int Class(int i) => bytes[17 * count + i];
    }

    /// <summary>Writes meta.json, through a temporary file so that a half-written one is never read.</summary>
    public static void WriteMeta(string dir, PointStore store)
    {
        string path = Path.Combine(dir, "meta.json"), tmp = path + ".tmp";
        File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(store, Options));
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>The store in a folder, or null when its indexing never finished there: no
    /// meta.json, or a points.bin that does not hold every node the meta names.</summary>
    public static PointStore? Open(string dir)
    {
        string meta = Path.Combine(dir, "meta.json"), points = Path.Combine(dir, "points.bin");
        if (!File.Exists(meta) || !File.Exists(points)) return null;
        PointStore? store;
        try { store = JsonSerializer.Deserialize<PointStore>(File.ReadAllBytes(meta), Options); }
        catch (JsonException) { return null; }
        if (store is null || new FileInfo(points).Length < store.Nodes.Sum(n => (long)n.Count) * PointBytes) return null;
        store.Dir = dir;
        return store;
    }
}
