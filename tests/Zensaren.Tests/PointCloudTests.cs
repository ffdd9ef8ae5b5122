/*
 * The first tests link the sample E57 file, wait for indexing to finish in the background by
 * polling pointcloud.status, and watch the diffs for changes to the link node. Links are made by
 * full path or as base64 data, then checked, placed, restyled and reloaded. The later tests use
 * E57Reader directly on intact and spoiled bytes. Indexer and PointStore run over a synthetic
 * Cloud whose points can be matched one by one.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Zensaren.Platform;
using Zensaren.PointClouds;

namespace Zensaren.Tests;

/// Point clouds through the engine: an E57 file (Data/two-scans.e57, written by Data/make_e57.py:
/// 2 x 1500 points, colour and intensity, the second scan turned a quarter and moved by its pose)
/// linked, indexed, placed and read again; then the reader's and the indexer's rules.
public class PointCloudTests
{
    /// <summary>
    /// The static constructor runs before the class is first used, so every test writes its cloud
    /// cache into a fresh temporary directory.
    /// </summary>
    static PointCloudTests() => PointCloudLinks.CacheDir = Directory.CreateTempSubdirectory("zensaren-clouds").FullName;

    static byte[] Room() => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", "two-scans.e57"));

    /// <summary>
    /// Each caller gets its own copy in its own directory, so a test may append to it without
    /// touching the sample in Data.
    /// </summary>
    internal static string RoomFile()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("zensaren-cloud").FullName, "room.e57");
        File.WriteAllBytes(path, Room());
        return path;
    }

    /// <summary>
    /// Polls every 50 ms for up to 20 s. It returns the first status whose state is not "indexing",
    /// which may be "ready" or "failed". A null reply keeps it polling.
    /// </summary>
    internal static async Task<JsonNode> Indexed(Engine.Client c, string id)
    {
        for (var until = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < until; await Task.Delay(50))
            if (await c.Call("pointcloud.status", new() { ["id"] = id }) is { } s && (string?)s["state"] != "indexing") return s;
        throw new Xunit.Sdk.XunitException("the cloud is still indexing");
    }

    /// <summary>
    /// Scans under the list's lock, since diffs can arrive while the test waits. Only the latest
    /// version of the node is tested, so an earlier match that a later diff replaced does not
    /// count.
    /// </summary>
    static async Task<JsonObject> Delivered(Engine.Client c, string id, Func<JsonObject, bool> seen)
    {
        for (var until = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < until; await Task.Delay(50))
            lock (c.Diffs)
                if (c.Diffs.SelectMany(d => d["nodes"]!.AsArray()).LastOrDefault(n => (string?)n!["id"] == id) is JsonObject n && seen(n)) return n;
        throw new Xunit.Sdk.XunitException($"no change of {id} reached the client");
    }

    /// <summary>
    /// Throws if the node is null or is not an array of numbers.
    /// </summary>
    static double[] Numbers(JsonNode? a) => [.. a!.AsArray().Select(v => (double)v!)];

    [Fact]
    public async Task ACloudLinkedByPathIsIndexedForEveryClientAndItsNodesAddUp()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        await using var other = await engine.Connect();
        // A bare file name is refused; a link by path needs a full path.
        Assert.Contains("not a full path", await c.Refused("pointcloud.link", new() { ["path"] = "room.e57" }));
        var path = RoomFile();
        var link = (await c.Call("pointcloud.link", new() { ["path"] = path }))!;
        var id = (string)link["id"]!;
        Assert.Equal("E57 1.0, 2 scans", (string?)link["format"]);
        // 3000 is the two scans of 1500 points each.
        Assert.Equal(3000, (long)link["points"]!);
        Assert.Equal(("m", "EPSG:3844", "center"), ((string?)link["units"], (string?)link["crs"], (string?)link["placement"]!["mode"]));
        var status = await Indexed(c, id);
        Assert.Equal(("ready", 3000L), ((string?)status["state"], (long)status["points"]!));
        // The indexing's finish is a change of the link that reaches the other client too.
        var node = await Delivered(other, id, n => n["attrs"]!["cloud"]!["bounds"] is JsonArray);
        // The union of both scans: x from 0 to 10, y from 0 to 13 and z from 0 to 3.5, matching
        // the per-scan ranges checked in the reader test.
        Assert.Equal([0, 0, 0, 10, 13, 3.5], Numbers(node["attrs"]!["cloud"]!["bounds"]));
        var tree = (await c.Call("pointcloud.hierarchy", new() { ["id"] = id }))!;
        Assert.Equal(3000, tree["nodes"]!.AsArray().Sum(n => (int)n![1]!));
        // Placed by its centre: x and y about the centre, its floor at the drawing's zero.
        Assert.Equal([-5, -6.5, 0, 5, 6.5, 3.5], Numbers(tree["box"]));
        var check = (await c.Call("pointcloud.check", new() { ["id"] = id, ["units"] = "mm" }))!;
        // Reading 10, 13 and 3.5 as millimetres gives metres of 0.01, 0.013 and 0.0035; the last
        // shows as 0.004, so the reported size is rounded.
        Assert.Equal([0.01, 0.013, 0.004], Numbers(check["size"]));
        Assert.Contains("placed as millimetres", (string?)check["warning"]);
        Assert.Contains("unit is one of", await c.Refused("pointcloud.check", new() { ["id"] = id, ["units"] = "furlong" }));
    }

    [Fact]
    public async Task ACloudIsPlacedRestyledAndReadAgainWhenItsFileChanges()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        var path = RoomFile();
        var id = (string)(await c.Call("pointcloud.link", new() { ["path"] = path }))!["id"]!;
        await Indexed(c, id);
        // An unknown mode is refused with a message listing the accepted modes.
        Assert.Contains("placed by shared, origin, center", await c.Refused("pointcloud.place", new() { ["id"] = id, ["mode"] = "sideways" }));
        await c.Call("pointcloud.place", new() { ["id"] = id, ["mode"] = "origin", ["rotation"] = 90, ["offset"] = new JsonArray(1, 2, 0) });
        // A quarter turn about the drawing's origin takes x to y and y to -x, then the offset.
        var box = Numbers((await c.Call("pointcloud.hierarchy", new() { ["id"] = id }))!["box"]);
        // Worked: the raw bounds x 0..10 and y 0..13 turn to x -13..0 and y 0..10, and the offset
        // (1, 2) then gives -12..1 and 2..12. Rounding to six places removes floating error from
        // the turn.
        Assert.Equal([-12, 2, 0, 1, 12, 3.5], box.Select(v => Math.Round(v, 6)));
        Assert.Contains("coloured by", await c.Refused("pointcloud.update", new() { ["id"] = id, ["colorMode"] = "rainbow" }));
        // A point size of 30 comes back as 12 in the delivered link.
        await c.Call("pointcloud.update", new() { ["id"] = id, ["colorMode"] = "intensity", ["pointSize"] = 30 });
        var link = await Delivered(c, id, n => (string?)n["attrs"]!["colorMode"] == "intensity");
        Assert.Equal(12, (double)link["attrs"]!["pointSize"]!);
        // An unchanged file reports no change. After 1024 zero bytes are appended it reports a
        // change and indexes again to ready.
        Assert.False((bool)(await c.Call("pointcloud.reload", new() { ["id"] = id }))!["changed"]!);
        File.AppendAllBytes(path, new byte[1024]);
        Assert.True((bool)(await c.Call("pointcloud.reload", new() { ["id"] = id }))!["changed"]!);
        Assert.Equal("ready", (string?)(await Indexed(c, id))["state"]);
    }

    [Fact]
    public async Task ACloudSentAsDataIsIndexedAndADamagedOrForeignFileIsRefused()
    {
        await using var engine = await Engine.Start();
        await using var c = await engine.Connect();
        var room = Room();
        var id = (string)(await c.Call("pointcloud.link", new() { ["data"] = Convert.ToBase64String(room), ["name"] = "sent.e57" }))!["id"]!;
        Assert.Equal("ready", (string?)(await Indexed(c, id))["state"]);
        // A cloud sent as data has no file to read again.
        Assert.Contains("linked from a browser", await c.Refused("pointcloud.reload", new() { ["id"] = id }));
        room[1024 + 100] ^= 0x40;
        var damaged = (string)(await c.Call("pointcloud.link", new() { ["data"] = Convert.ToBase64String(room), ["name"] = "damaged.e57" }))!["id"]!;
        var failed = await Indexed(c, damaged);
        Assert.Equal("failed", (string?)failed["state"]);
        Assert.Equal("damaged.e57: page 1 of the E57 file is damaged (its checksum does not match).", (string?)failed["error"]);
        // A file that is not a point cloud is refused when it is linked, not later as a failed
        // indexing.
        Assert.Contains("notes.ply is not a point cloud", await c.Refused("pointcloud.link",
            new() { ["data"] = Convert.ToBase64String("ply\nformat ascii 1.0\n"u8.ToArray()), ["name"] = "notes.ply" }));
    }

    [Fact]
    public void TheE57ReaderPlacesEachScanByItsPoseAndRefusesABrokenFile()
    {
        var reader = new E57Reader(new BytesSource("room.e57", Room()));
        Assert.Equal((3000L, true, true, "EPSG:3844"), (reader.Header.Count, reader.Header.HasColor, reader.Header.HasIntensity, reader.Header.Crs));
        // Batches of up to 700 points are copied to tuples inside the SelectMany, before the
        // reader moves on to its next batch.
        var points = reader.Read(700).SelectMany(b => Enumerable.Range(0, b.Count)
            .Select(i => (b.X[i], b.Y[i], b.Z[i], b.R[i], b.G[i], b.B[i], b.Intensity[i])).ToList()).ToList();
        Assert.Equal(3000, points.Count);
        // The first scan stands in its room; the second, turned a quarter and moved by (10, 5, 0.5).
        Assert.All(points[..1500], p => Assert.True(p.Item1 is >= -1e-9 and <= 8 + 1e-9 && p.Item2 is >= -1e-9 and <= 6 + 1e-9 && p.Item3 is >= -1e-9 and <= 3 + 1e-9));
        Assert.All(points[1500..], p => Assert.True(p.Item1 is >= 4 - 1e-9 and <= 10 + 1e-9 && p.Item2 is >= 5 - 1e-9 and <= 13 + 1e-9 && p.Item3 is >= 0.5 - 1e-9 and <= 3.5 + 1e-9));
        Assert.Contains(points, p => (p.Item4, p.Item5, p.Item6) == (200, 60, 50));
        // Integer arithmetic gives bounds of 12806 and 64031, which are 400 and 2000 scaled by
        // 65535/2047.
        Assert.All(points, p => Assert.InRange(p.Item7, 400 * 65535 / 2047, 2000 * 65535 / 2047 + 1));

        // Each case spoils a fresh copy and returns the message of the exception the constructor
        // throws.
        string Refusal(Action<byte[]> spoil)
        {
            var bytes = Room();
            spoil(bytes);
            return Assert.Throws<PointCloudException>(() => new E57Reader(new BytesSource("room.e57", bytes))).Message;
        }
        Assert.Contains("version 2", Refusal(b => b[8] = 2));
        // The eight bytes at 40 become the value 32, read as little-endian, and the message
        // reports that size.
        Assert.Contains("page size (32)", Refusal(b => { Array.Clear(b, 40, 8); b[40] = 32; }));
        Assert.Contains("is damaged", Refusal(b => b[^10] ^= 1));
        // Dropping the last 500 bytes leaves the final page incomplete.
        var cut = Room()[..^500];
        Assert.Contains("ends inside a page", Assert.Throws<PointCloudException>(() => new E57Reader(new BytesSource("room.e57", cut))).Message);
    }

    /// Points in a box, denser in one corner, each carrying its number in its intensity (so fewer than 65536).
    sealed class Cloud(int count) : IPointReader
    {
        public PointCloudHeader Header { get; } = new() { Format = "test", Count = count, HasColor = true, HasIntensity = true };

        /// <summary>
        /// The fixed seed makes each call yield the same points in the same order, which the
        /// comparison in the index test relies on. One batch object is reused after each yield, so
        /// a consumer must copy its points before taking the next batch.
        /// </summary>
        public IEnumerable<PointBatch> Read(int batch = 65536, CancellationToken cancel = default)
        {
            var rnd = new Random(12);
            var b = new PointBatch(batch);
            for (int i = 0; i < count; i++)
            {
                if (b.Full) { yield return b; b.Count = 0; }
                // Cubing a uniform value packs points towards 0, so the cloud is densest at the
                // corner (100, 200, 0).
                double Along(double size) => Math.Pow(rnd.NextDouble(), 3) * size;
                // Intensity is the point's number and is unique while the count stays below 65536;
                // red and class cycle through 256 and 5 values.
                b.Add(100 + Along(40), 200 + Along(30), Along(10), (ushort)(i % 256), 7, 9, (ushort)(i % 65536), (byte)(i % 5));
            }
            if (b.Count > 0) yield return b;
        }
    }

    /// <summary>
    /// The second case also passes 20000 and 15000 as the other two limits, besides the leaf limit
    /// of 3000.
    /// </summary>
    [Theory]
    [InlineData(60000, 0)]
    [InlineData(60000, 20000)]
    public void TheIndexKeepsEveryPointOnceInItsNodesCubeAndReadsBack(int count, int inMemory)
    {
        var dir = Directory.CreateTempSubdirectory("zensaren-index").FullName;
        var cloud = new Cloud(count);
        var store = Indexer.Build(cloud, dir, "key", 1, null, default,
            inMemory > 0 ? new Indexer.Limits(inMemory, 15000, 3000) : new Indexer.Limits(LeafMax: 3000));
        // Building leaves no chunks directory behind.
        Assert.False(Directory.Exists(Path.Combine(dir, "chunks")));
        var names = store.Nodes.Select(n => n.Name).ToHashSet();
        Assert.Equal(store.Nodes.Count, names.Count);
        // Names form an octree: "r" is the root, each further digit from 0 to 7 picks a child, and
        // every node's parent is present.
        Assert.All(names, n => Assert.Matches(new Regex("^r[0-7]*$"), n));
        Assert.All(names.Where(n => n != "r"), n => Assert.Contains(n[..^1], names));
        foreach (var node in store.Nodes)
            Assert.True(node.Count <= (names.Any(n => n.Length == node.Name.Length + 1 && n.StartsWith(node.Name)) ? Indexer.NodeCap : 3000));
        // Equal sums show that no point was lost or stored twice across nodes.
        Assert.Equal(count, store.Nodes.Sum(n => n.Count));
        Assert.Equal(count, store.Points);
        var read = new List<(double X, double Y, double Z, int R, int I, int C)>();
        foreach (var node in store.Nodes)
        {
            // CubeOf gives a corner and an edge length, and each point of the node must lie within
            // that cube to 1e-6.
            var (x, y, z, size) = store.CubeOf(node.Name);
            var block = store.Read(node.Name);
            for (int i = 0; i < block.Count; i++)
            {
                Assert.True(block.X(i) >= x - 1e-6 && block.X(i) <= x + size + 1e-6 && block.Y(i) >= y - 1e-6 && block.Y(i) <= y + size + 1e-6
                    && block.Z(i) >= z - 1e-6 && block.Z(i) <= z + size + 1e-6, $"a point outside {node.Name}");
                read.Add((block.X(i), block.Y(i), block.Z(i), block.R(i), block.Intensity(i), block.Class(i)));
            }
        }
        var sent = cloud.Read().SelectMany(b => Enumerable.Range(0, b.Count).Select(i => (b.X[i], b.Y[i], b.Z[i], (int)b.R[i], (int)b.Intensity[i], (int)b.Class[i])).ToList());
        // Both sides are sorted by their unique intensity and paired, then attributes must match
        // exactly and coordinates to 1e-6.
        foreach (var (a, b) in sent.OrderBy(p => p.Item5).Zip(read.OrderBy(p => p.I)))
        {
            Assert.Equal((a.Item4, a.Item5, a.Item6), (b.R, b.I, b.C));
            Assert.True(Math.Abs(a.Item1 - b.X) + Math.Abs(a.Item2 - b.Y) + Math.Abs(a.Item3 - b.Z) < 1e-6);
        }
        // Only a store whose meta.json was written is opened again.
        Assert.NotNull(PointStore.Open(dir));
        File.Delete(Path.Combine(dir, "meta.json"));
        // With meta.json gone, Open returns null instead of reading the node files.
        Assert.Null(PointStore.Open(dir));
    }
}
