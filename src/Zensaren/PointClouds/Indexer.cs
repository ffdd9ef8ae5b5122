using System.Buffers.Binary;

namespace Zensaren.PointClouds;

/// <summary>
/// Builds the index in up to three passes over a source that is read in full each time.
///
/// Pass one reads the cloud, gathers its bounds and statistics and keeps at most a couple of million
/// points. If the file fit, the index is built from those in memory.
///
/// Otherwise pass two counts, for each of two million cells of a 128 cubed grid, how many points it
/// holds, and splits the grid into chunks of at most <see cref="Limits.ChunkMax"/> points. Pass three
/// routes each point to its chunk, buffering 256 KB per chunk in memory before appending it to the
/// chunk's spool file.
///
/// Each chunk is then built into its own subtree, holding back its top node. The held nodes are
/// combined bottom up, deepest first, into their parents' nodes, and each is written once combined.
/// </summary>
public static class Indexer
{
    /// <summary>
    /// Points kept in memory during the first pass.
    /// </summary>
    public const int InMemory = 2000000;

    /// <summary>Most points a chunk holds unless it is a single cell.</summary>
    public const int ChunkMax = 2000000;

    /// <summary>Leaf size: ~0.5 MB per leaf.</summary>
    public const int LeafMax = 30000;

    /// <summary>
    /// Most points a single node keeps.
    /// </summary>
    public const int NodeCap = 90000;

    /// <summary>
    /// Longest node name that may still divide; longer ones are written whole.
    /// </summary>
    public const int MaxDepth = 18;

    /// <summary>Chunking grid, cells a side.</summary>
    private const int Grid = 128;

    public delegate void Progress(string stage, double done);

    public sealed record Limits(int InMemory = Indexer.InMemory,
                                int ChunkMax = Indexer.ChunkMax,
                                int LeafMax = Indexer.LeafMax);

    public static PointStore Build(IPointReader reader, string dir, string sourceKey,
                                   long sourceLength,
                                   Progress? progress = null, CancellationToken cancel = default,
                                   Limits? limits = null)
    {
        Limits lim = limits ?? new Limits();
        Directory.CreateDirectory(dir);
        // Old outputs are removed up front, so a run that fails partway leaves no meta.json
        // pointing at a stale points.bin.
        foreach (string f in new[] { "meta.json", "points.bin" })
        {
            string p = Path.Combine(dir, f);
            if (File.Exists(p)) File.Delete(p);
        }

        var header = reader.Header;
        // This is only a divisor for progress. Clamping it to at least 1 avoids a division by zero
        // when the header gives no count.
        long total = Math.Max(1, header.Count ?? 0);

        // Pass one: keep up to InMemory points if they all fit.

        var min = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
        var max = new[] { double.MinValue, double.MinValue, double.MinValue };
        long points = 0;
        var brightest = (ushort)0;
        var intensityMin = ushort.MaxValue;
        var intensityMax = (ushort)0;
        var classes = new long[256];
        var keep = new List<(double[] x, double[] y, double[] z,
                             ushort[] r, ushort[] g, ushort[] b, ushort[] i, byte[] c)>();
        long kept = 0;
        var all = true;

        foreach (var batch in reader.Read(65536, cancel))
        {
            for (int i = 0; i < batch.Count; i++)
            {
                double x = batch.X[i], y = batch.Y[i], z = batch.Z[i];
                if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(z)) continue;
                if (x < min[0]) min[0] = x; if (x > max[0]) max[0] = x;
                if (y < min[1]) min[1] = y; if (y > max[1]) max[1] = y;
                if (z < min[2]) min[2] = z; if (z > max[2]) max[2] = z;

                var best = Math.Max(batch.R[i], Math.Max(batch.G[i], batch.B[i]));
                if (best > brightest) brightest = best;
                if (batch.Intensity[i] < intensityMin) intensityMin = batch.Intensity[i];
                if (batch.Intensity[i] > intensityMax) intensityMax = batch.Intensity[i];
                classes[batch.Class[i]]++;
                points++;
            }

            // Once one batch fails to fit, `all` stays false for the rest of the pass. Every later
            // batch is still counted into bounds and statistics, but none is kept.
            if (all && kept + batch.Count <= lim.InMemory)
            {
                keep.Add((batch.X[..batch.Count], batch.Y[..batch.Count], batch.Z[..batch.Count],
                          batch.R[..batch.Count], batch.G[..batch.Count], batch.B[..batch.Count],
                          batch.Intensity[..batch.Count], batch.Class[..batch.Count]));
                kept += batch.Count;
            }
            else
            {
                all = false;
                // The kept batches are dropped at once so their memory can go back before the
                // multi-pass path starts.
                keep.Clear();
            }

            if (progress is not null)
                progress("Reading", Math.Min(1, points / (double)total) * (all ? 0.5 : 0.3));
        }

        if (points == 0) throw new PointCloudException("The file holds no points.");
        if (intensityMin > intensityMax) intensityMin = intensityMax = 0;

        // The cube's edge is the longest side of the bounding box, so every node is a cube and its
        // octants halve each axis alike.
        double edge = Math.Max(Math.Max(max[0] - min[0], max[1] - min[1]), max[2] - min[2]);
        // A single point, or points that all coincide, gives zero extent. A unit edge keeps the
        // step and the grid divisions finite.
        if (edge <= 0) edge = 1;
        // The small padding keeps points on the far faces inside the cube after rounding, rather
        // than landing exactly on its upper boundary.
        edge *= 1.0001;
        var minimum = new[] { (min[0] + max[0]) / 2 - edge / 2, (min[1] + max[1]) / 2 - edge / 2,
                              (min[2] + max[2]) / 2 - edge / 2 };
        var step = new double[3];
        for (int k = 0; k < 3; k++)
            step[k] = Math.Max(edge / (1L << 30),
                               header.Precision is { Length: 3 } pr && pr[k] > 0 ? pr[k] : 0);
        // Snap the origin to the source's precision grid so quantized coordinates stay exact.
        for (int k = 0; k < 3; k++)
            if (header.Precision is { Length: 3 })
                minimum[k] = Math.Floor(minimum[k] / step[k]) * step[k];

        // If any channel went above 255, colours are taken as 16-bit and only the high byte is
        // kept, so 65535 becomes 255. Otherwise the values are stored as they are.
        int shift = brightest > 255 ? 8 : 0;
        byte Rgb(ushort v) => (byte)(v >> shift);
        // This gives the offset from the snapped origin in steps, rounded and clamped to be
        // non-negative. With a minimum of 10.0 and a step of 0.001, the value 10.0126 becomes 13.
        int Q(double v, int k) => (int)Math.Clamp(Math.Round((v - minimum[k]) / step[k]), 0, int.MaxValue);
        long Extent(int k) => Math.Max(1, (long)Math.Ceiling(edge / step[k]));
        // This maps a quantized point onto the 128-cell chunking grid. Each axis is scaled by its
        // own extent in steps and clamped to the last cell. The index is x*128*128 + y*128 + z,
        // the same layout Split walks.
        int CellAt(int x, int y, int z) =>
            (int)Math.Min(Grid - 1, x * (long)Grid / Extent(0)) * Grid * Grid
            + (int)Math.Min(Grid - 1, y * (long)Grid / Extent(1)) * Grid
            + (int)Math.Min(Grid - 1, z * (long)Grid / Extent(2));

        var nodes = new List<PointStore.Node>();
        string pointsPath = Path.Combine(dir, "points.bin");
        using var data = new FileStream(pointsPath, FileMode.Create, FileAccess.Write, FileShare.None, 65536);

        void Write(string name, Set s)
        {
            // The offset is taken before the write, so each node records where its bytes start in
            // points.bin.
            nodes.Add(new PointStore.Node(name, data.Position, s.Count));

            // Each node is 18 bytes per point, in blocks rather than records. First come
            // interleaved x, y, z as three int32 values (12*n bytes), then r, g, b (3*n), then
            // intensity as uint16 (2*n), then class (n). Two points take 36 bytes: colours start
            // at byte 24, intensity at 30 and classes at 34.
            var quantized = new byte[s.Count * 18];
            for (int i = 0; i < s.Count; i++)
            {
                BinaryPrimitives.WriteInt32LittleEndian(quantized.AsSpan(12 * i), s.X[i]);
                BinaryPrimitives.WriteInt32LittleEndian(quantized.AsSpan(12 * i + 4), s.Y[i]);
                BinaryPrimitives.WriteInt32LittleEndian(quantized.AsSpan(12 * i + 8), s.Z[i]);
                quantized[12 * s.Count + 3 * i] = s.R[i];
                quantized[12 * s.Count + 3 * i + 1] = s.G[i];
                quantized[12 * s.Count + 3 * i + 2] = s.B[i];
                BinaryPrimitives.WriteUInt16LittleEndian(quantized.AsSpan(15 * s.Count + 2 * i), s.I[i]);
                quantized[17 * s.Count + i] = s.C[i];
            }
            data.Write(quantized);
        }

        // Builds the tree, writing each node as it is made.
        var builder = new Builder(edge, step, Write, lim.LeafMax, cancel);

        if (all)
        {
            // Read it from memory.

            var whole = new Set((int)points);
            foreach (var b in keep)
                for (int i = 0; i < b.x.Length; i++)
                {
                    if (!double.IsFinite(b.x[i]) || !double.IsFinite(b.y[i]) || !double.IsFinite(b.z[i])) continue;
                    whole.Add(Q(b.x[i], 0), Q(b.y[i], 1), Q(b.z[i], 2), Rgb(b.r[i]), Rgb(b.g[i]), Rgb(b.b[i]), b.i[i], b.c[i]);
                }
            keep.Clear();

            if (progress is not null) progress("Indexing", 0.6);
            // The whole cloud is built as one tree under "r". Nothing is held back, so every node,
            // the root included, is written inside Top.
            builder.Top("r", whole, false);
            if (progress is not null) progress("Indexing", 0.95);
        }
        else
        {
            // Too big for memory. Count, split the grid into chunks, then route each point to its chunk.

            var cells = new int[Grid * Grid * Grid];
            long counted = 0;
            foreach (var b in reader.Read(65536, cancel))
            {
                for (int i = 0; i < b.Count; i++)
                {
                    if (!double.IsFinite(b.X[i]) || !double.IsFinite(b.Y[i]) || !double.IsFinite(b.Z[i])) continue;
                    // Counting must use the same Q and CellAt as the routing pass below, or points
                    // would land in chunks that were sized for other cells.
                    cells[CellAt(Q(b.X[i], 0), Q(b.Y[i], 1), Q(b.Z[i], 2))]++;
                }
                counted += b.Count;
                if (progress is not null) progress("Counting", 0.30 + 0.15 * Math.Min(1, counted / (double)points));
            }

            var chunkOf = new int[cells.Length];
            var chunks = new List<(string name, int level, int x0, int y0, int z0)>();
            void Split(string name, int level, int x0, int y0, int z0)
            {
                int size = Grid >> level;
                long held = 0;
                for (int x = x0; x < x0 + size; x++)
                    for (int y = y0; y < y0 + size; y++)
                        for (int z = z0; z < z0 + size; z++)
                            held += cells[(x * Grid + y) * Grid + z];

                if (held == 0) return;
                // A single cell is accepted even above ChunkMax because it cannot be split further
                // on this grid.
                if (held <= lim.ChunkMax || size == 1)
                {
                    for (int x = x0; x < x0 + size; x++)
                        for (int y = y0; y < y0 + size; y++)
                            for (int z = z0; z < z0 + size; z++)
                                chunkOf[(x * Grid + y) * Grid + z] = chunks.Count;
                    chunks.Add((name, level, x0, y0, z0));
                    return;
                }
                int half = size / 2;
                for (int i = 0; i < 8; i++)
                    Split(name + (char)('0' + i), level + 1, x0 + ((i & 4) != 0 ? half : 0),
                          y0 + ((i & 2) != 0 ? half : 0), z0 + ((i & 1) != 0 ? half : 0));
            }

            Split("r", 0, 0, 0, 0);

            // Route points into chunk spools. Buffers flush at 256 KB so idle chunks stay off disk.

            const int chunkRecord = 18;
            string tmp = Path.Combine(dir, "chunks");
            if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
            Directory.CreateDirectory(tmp);

            var buffers = new MemoryStream[chunks.Count];
            void Flush(int c)
            {
                var buf = buffers[c];
                if (buf is null || buf.Length == 0) return;
                // A chunk can flush many times during the pass, so its spool is opened for
                // appending each time.
                using (var spool = new FileStream(Path.Combine(tmp, $"{c}.bin"), FileMode.Append, FileAccess.Write))
                    buf.WriteTo(spool);
                buf.SetLength(0);
            }

            var record = new byte[chunkRecord];
            counted = 0;
            foreach (var b in reader.Read(65536, cancel))
            {
                for (int i = 0; i < b.Count; i++)
                {
                    if (!double.IsFinite(b.X[i]) || !double.IsFinite(b.Y[i]) || !double.IsFinite(b.Z[i])) continue;
                    int x = Q(b.X[i], 0), y = Q(b.Y[i], 1), z = Q(b.Z[i], 2);
                    int c = chunkOf[CellAt(x, y, z)];

                    BinaryPrimitives.WriteInt32LittleEndian(record, x);
                    BinaryPrimitives.WriteInt32LittleEndian(record.AsSpan(4), y);
                    BinaryPrimitives.WriteInt32LittleEndian(record.AsSpan(8), z);
                    record[12] = Rgb(b.R[i]); record[13] = Rgb(b.G[i]); record[14] = Rgb(b.B[i]);
                    BinaryPrimitives.WriteUInt16LittleEndian(record.AsSpan(15), b.Intensity[i]);
                    record[17] = b.Class[i];
                    // A buffer is created only when its chunk first receives a point. Chunks that
                    // never receive one have no spool file at all.
                    var buf = buffers[c] ??= new MemoryStream(65536);
                    buf.Write(record);
                    if (buf.Length >= 262144) Flush(c);
                }
                counted += b.Count;
                if (progress is not null) progress("Sorting", 0.45 + 0.20 * Math.Min(1, counted / (double)points));
            }
            // Everything still buffered is flushed before the spools are read back, and each
            // buffer is released afterwards.
            for (int c = 0; c < chunks.Count; c++) { Flush(c); buffers[c] = null; }

            // Build each chunk's subtree, holding back its top node for combining.

            var pending = new Dictionary<string, Set>();
            for (int c = 0; c < chunks.Count; c++)
            {
                cancel.ThrowIfCancellationRequested();
                string spool = Path.Combine(tmp, $"{c}.bin");
                // A chunk with counted cells may still have no spool when every point routed to it
                // was skipped, so a missing file is allowed.
                if (!File.Exists(spool)) continue;

                var raw = File.ReadAllBytes(spool);
                File.Delete(spool);
                int n = raw.Length / chunkRecord;
                var set = new Set(n);
                for (int i = 0; i < n; i++)
                {
                    var r = raw.AsSpan(i * chunkRecord, chunkRecord);
                    set.Add(BinaryPrimitives.ReadInt32LittleEndian(r), BinaryPrimitives.ReadInt32LittleEndian(r.Slice(4)),
                            BinaryPrimitives.ReadInt32LittleEndian(r.Slice(8)), r[12], r[13], r[14],
                            BinaryPrimitives.ReadUInt16LittleEndian(r.Slice(15)), r[17]);
                }
                // The chunk's top node is held rather than written, because points from it may
                // still move up into ancestor nodes.
                pending[chunks[c].name] = builder.Top(chunks[c].name, set, true);
                if (progress is not null) progress("Indexing", 0.65 + 0.30 * (c + 1) / chunks.Count);
            }
            Directory.Delete(tmp, true);

            // Combine upward, deepest first: the held children of a parent are sampled into its
            // node, then written.

            while (pending.Count > 0 && (pending.Count != 1 || !pending.ContainsKey("r")))
            {
                int deepest = pending.Keys.Max(k => k.Length);
                // Only one-character names remain at this point, meaning the root itself is
                // already held.
                if (deepest == 1) break;

                foreach (var group in pending.Keys.Where(k => k.Length == deepest)
                    .GroupBy(k => k[..^1]).ToList())
                {
                    var parent = new Set(1024);
                    // Sample draws from the children in place. After it returns, each held child
                    // set contains only the points that were not moved up.
                    builder.Sample(group.Key, group.Select(k => pending[k]).ToList(), parent);
                    // Children are written only after sampling, so their nodes hold the leftovers
                    // and no point is stored twice. Each held node is written exactly once.
                    foreach (string k in group) { Write(k, pending[k]); pending.Remove(k); }
                    // The new parent node goes back into pending and can be sampled into its own
                    // parent on a later round.
                    pending[group.Key] = parent;
                }
            }
            if (pending.TryGetValue("r", out var root)) Write("r", root);
        }

        data.Flush();

        // meta.json goes last.

        var store = new PointStore(dir)
        {
            Format = header.Format,
            Points = points,
            Min = minimum,
            Size = edge,
            Step = step,
            Bounds = new[] { min[0], min[1], min[2], max[0], max[1], max[2] },
            HasColor = header.HasColor && brightest > 0,
            HasIntensity = header.HasIntensity && intensityMax > intensityMin,
            HasClassification = header.HasClassification && classes.Skip(2).Any(n => n > 0),
            IntensityMin = intensityMin,
            IntensityMax = intensityMax,
            Classes = classes,
            Crs = header.Crs,
            CrsText = header.CrsText,
            Units = header.Units,
            Notes = header.Notes,
            Nodes = nodes,
            SourceLength = sourceLength,
            SourceKey = sourceKey
        };
        // points.bin is closed before meta.json is written, so the metadata never describes a data
        // file that is still incomplete.
        data.Dispose();
        PointStore.WriteMeta(dir, store);
        if (progress is not null) progress("Done", 1);
        // The index is reopened from disk, so the caller gets what a reader of the directory would
        // see.
        return PointStore.Open(dir) ?? throw new PointCloudException("The index could not be read back.");
    }

    private sealed class Set
    {
        public int[] X, Y, Z;
        public byte[] R, G, B, C;
        public ushort[] I;
        public int Count;

        public Set(int capacity)
        {
            X = new int[capacity]; Y = new int[capacity]; Z = new int[capacity];
            R = new byte[capacity]; G = new byte[capacity]; B = new byte[capacity];
            I = new ushort[capacity]; C = new byte[capacity];
        }

        public void Add(int x, int y, int z, byte r, byte g, byte b, ushort i, byte c)
        {
            // Capacity doubles, starting from at least 16, so repeated Add calls cost amortised
            // constant time. All eight columns always keep the same length.
            if (Count == X.Length) Grow(Math.Max(16, Count * 2));
            int at = Count++;
            X[at] = x; Y[at] = y; Z[at] = z; R[at] = r; G[at] = g; B[at] = b; I[at] = i; C[at] = c;
        }

        public void Add(Set s, int k) => Add(s.X[k], s.Y[k], s.Z[k], s.R[k], s.G[k], s.B[k], s.I[k], s.C[k]);

        private void Grow(int n)
        {
            Array.Resize(ref X, n); Array.Resize(ref Y, n); Array.Resize(ref Z, n);
            Array.Resize(ref R, n); Array.Resize(ref G, n); Array.Resize(ref B, n);
            Array.Resize(ref I, n); Array.Resize(ref C, n);
        }

        public Set Pick(List<int> idx)
        {
            var n = new Set(idx.Count);
            foreach (int i in idx) n.Add(this, i);
            return n;
        }
    }

    /// <summary>
    /// Builds the tree.
    ///
    /// Each node keeps one point per cell of a 128 cubed grid over its cube, up to
    /// <see cref="NodeCap"/> points, and divides the rest among its eight children, until a set fits
    /// in a leaf of <see cref="Limits.LeafMax"/> points or the depth limit is reached.
    /// </summary>
    private sealed class Builder
    {
        private double edge;
        private double[] step;
        private Action<string, Set> emit;
        private int leafMax;
        private CancellationToken cancel;

        public Builder(double edge, double[] step, Action<string, Set> emit, int leafMax, CancellationToken cancel)
        {
            this.edge = edge; this.step = step; this.emit = emit; this.leafMax = leafMax; this.cancel = cancel;
        }

        /// <summary>
        /// The node's cube, relative to the grid origin, found from the octants in its name.
        /// </summary>
        private (double x, double y, double z, double size) Cube(string name)
        {
            // The offsets are relative to the snapped origin, like the quantized coordinates
            // multiplied by their step in CellIn and ChildIn.
            double x = 0, y = 0, z = 0, size = edge;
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

        /// <summary>
        /// This array is shared by Top and Sample. Every use must end with Clear, which resets only
        /// the cells listed in _takenCells instead of all two million.
        /// </summary>
        private readonly bool[] _taken = new bool[Grid * Grid * Grid];
        private readonly List<int> _takenCells = new();

        private int CellIn((double x, double y, double z, double size) c, Set s, int k)
        {
            double scale = Grid / c.size;
            // Points outside the node's cube, such as those rounded onto its edge, are clamped
            // into the nearest border cell.
            int x = (int)Math.Clamp((s.X[k] * step[0] - c.x) * scale, 0, Grid - 1);
            int y = (int)Math.Clamp((s.Y[k] * step[1] - c.y) * scale, 0, Grid - 1);
            int z = (int)Math.Clamp((s.Z[k] * step[2] - c.z) * scale, 0, Grid - 1);
            return (x * Grid + y) * Grid + z;
        }

        private int ChildIn((double x, double y, double z, double size) c, Set s, int k)
        {
            double half = c.size / 2;
            // A point exactly on the midplane goes to the upper child.
            return ((s.X[k] * step[0] - c.x >= half ? 4 : 0)
                  | (s.Y[k] * step[1] - c.y >= half ? 2 : 0)
                  | (s.Z[k] * step[2] - c.z >= half ? 1 : 0));
        }

        private void Clear() { foreach (int c in _takenCells) _taken[c] = false; _takenCells.Clear(); }

        /// <summary>
        /// Builds the subtree under a node, writing each node as it is made. When told to hold, the
        /// node's own set is returned instead of written, for its parent to be sampled from;
        /// otherwise null is returned.
        /// </summary>
        public Set Top(string name, Set s, bool hold)
        {
            cancel.ThrowIfCancellationRequested();
            // Small sets, and names longer than MaxDepth, become a single node with no children.
            // In that case the node can exceed NodeCap.
            if (s.Count <= leafMax || name.Length > MaxDepth)
            {
                if (hold) return s;
                emit(name, s);
                return null;
            }

            var cube = Cube(name);
            var kept = new List<int>();
            var groups = new List<int>[8];

            for (int k = 0; k < s.Count; k++)
            {
                int cell = CellIn(cube, s, k);
                // The first point met in each free cell is the one kept, so which point stays in a
                // node depends on input order. Once NodeCap is reached, every remaining point goes
                // to a child.
                if (!_taken[cell] && kept.Count < NodeCap)
                {
                    _taken[cell] = true;
                    _takenCells.Add(cell);
                    kept.Add(k);
                }
                else (groups[ChildIn(cube, s, k)] ??= new()).Add(k);
            }
            // Clear runs before recursion, because the children reuse the same grid.
            Clear();

            var mine = s.Pick(kept);
            // A held node is not written here. Its caller writes it after any sampling into its
            // parent.
            if (!hold) emit(name, mine);
            for (int i = 0; i < 8; i++)
                if (groups[i] is { Count: > 0 })
                    Top(name + (char)('0' + i), s.Pick(groups[i]), false);
            return hold ? mine : null;
        }

        /// <summary>
        /// Moves one point per free cell of the parent's cube from the children into the parent, up
        /// to <see cref="NodeCap"/> points; the children keep the rest.
        /// </summary>
        public void Sample(string name, List<Set> children, Set parent)
        {
            var cube = Cube(name);
            for (int i = 0; i < children.Count; i++)
            {
                var c = children[i];
                var unused = new List<int>(c.Count);
                for (int k = 0; k < c.Count; k++)
                {
                    int cell = CellIn(cube, c, k);
                    // Cells stay taken across all children of the group, so siblings share one
                    // node budget and one point per cell.
                    if (!_taken[cell] && parent.Count < NodeCap)
                    {
                        _taken[cell] = true;
                        _takenCells.Add(cell);
                        parent.Add(c, k);
                    }
                    else unused.Add(k);
                }
                children[i] = c.Pick(unused);
                // The picked arrays are copied into the original set object, so the caller's
                // reference in pending now sees only the remaining points.
                CopyInto(c, children[i]);
            }
            Clear();
        }

        private static void CopyInto(Set to, Set from)
        {
            to.X = from.X; to.Y = from.Y; to.Z = from.Z;
            to.R = from.R; to.G = from.G; to.B = from.B;
            to.I = from.I; to.C = from.C;
            to.Count = from.Count;
        }
    }
}
