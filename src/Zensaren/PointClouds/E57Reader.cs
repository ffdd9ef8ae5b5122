/*
 * Reads points from an E57 file. The constructor checks the 48-byte header, reads the XML section
 * through the checksummed pages and keeps one Scan for each data3D entry whose points are a
 * CompressedVector with a full coordinate set. Read walks each scan's binary section and feeds
 * every data packet's bytestreams into one Bits buffer per prototype field. It then pulls one
 * value per field for each point, drops points flagged invalid, turns spherical coordinates into
 * cartesian ones where needed, applies the scan's pose and fills PointBatch objects. The
 * constructor and Read each open their own stream and build their own Paged, so no stream stays
 * open between calls.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Zensaren.PointClouds;

// E57 is a file inside a file.
//
// The container is pages: a page is the size the header gives, and its last four
// bytes are a CRC of the rest. Read past the end of a page and you get four checksum
// bytes that are not the point you wanted. So every byte position in the file is a pair
// of numbers — "physical", the place in the file including the checksums, and
// "logical", the place in the data with them taken out. Every offset the file stores
// is physical; every read through the pages is logical. Done naively this is off by
// four bytes for every page before it, which is the bug this file exists not to have.
//
// The points are "bitpacked": in a cluster of, say, 1024, all the x's come first.
// x has 21 bits, so it does not land on a byte boundary, so after 78 x's you are
// mid-byte, and instead of reading the next 32 bits as a float you read the last
// ten bits of that byte and the first 22 of the next one. Every point is wrong
// everywhere after that. So each field reads a bit string, not bytes, and its bit
// position is carried from one data packet to the next.
public sealed partial class E57Reader : IPointReader
{
    /// <summary>
    /// Fixed header length. The fields used sit at offset 8 (version), 24 (XML physical offset), 32
    /// (XML length) and 40 (page size).
    /// </summary>
    private const int HeaderSize = 48;

    private readonly IPointSource _source;
    private readonly long _pageSize;

    /// <summary>
    /// Lookup table for the reflected CRC-32C: each byte value is shifted through eight rounds with
    /// the reversed Castagnoli polynomial, so Crc32C can consume one byte per lookup.
    /// </summary>
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        for (int j = 0; j < 8; j++)
            c = (c & 1) != 0 ? 0x82F63B78 ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    /// <summary>
    /// Scans kept by the constructor, in XML order; Read walks them in this order, so points come
    /// out scan by scan.
    /// </summary>
    private readonly List<Scan> _scans = new();

    public PointCloudHeader Header { get; }

    public E57Reader(IPointSource source)
    {
        _source = source;
        using var s = source.Open();

        var head = new byte[HeaderSize];
        // ReadAtLeast with throwOnEndOfStream false returns a short count instead of throwing, so
        // a truncated header and a wrong signature get the same error.
        if (s.ReadAtLeast(head, HeaderSize, false) < HeaderSize || !head.AsSpan(0, 8).SequenceEqual("ASTM-E57"u8))
            throw new PointCloudException($"{source.Name} is not an E57 file.");

        uint version = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(8));
        long xmlPhysical = (long)BinaryPrimitives.ReadUInt64LittleEndian(head.AsSpan(24));
        long xmlLength = (long)BinaryPrimitives.ReadUInt64LittleEndian(head.AsSpan(32));
        _pageSize = (long)BinaryPrimitives.ReadUInt64LittleEndian(head.AsSpan(40));

        if (version != 1) throw new PointCloudException($"{source.Name}: E57 version {version} is not one Zensaren reads.");
        // A page must hold data as well as its 4-byte checksum, and the upper bound keeps the page
        // buffer Paged allocates bounded.
        if (_pageSize < 64 || _pageSize > 16 * 1024 * 1024)
            throw new PointCloudException($"{source.Name}: its E57 page size ({_pageSize}) is not a page size.");
        if (xmlLength <= 0 || xmlLength > 256L * 1024 * 1024 || xmlPhysical >= source.Length)
            throw new PointCloudException($"{source.Name}: its E57 XML section is missing.");

        var paged = new Paged(s, _pageSize, source.Name);
        byte[] xmlBytes = new byte[xmlLength];
        // The header gives the XML offset as a physical position, so it is converted first; the
        // XML length counts only data bytes, and Paged steps over each page's checksum while
        // filling the array.
        paged.Read(Logical(xmlPhysical), xmlBytes);

        XDocument doc;
        // Trailing NUL and space padding after the XML is removed before parsing.
        try { doc = XDocument.Parse(Encoding.UTF8.GetString(xmlBytes).TrimEnd('\0', ' ')); }
        catch (XmlException ex) { throw new PointCloudException($"{source.Name}: its E57 XML does not read ({ex.Message})."); }

        var root = doc.Root!;
        var notes = new List<string>();

        // Only direct children of data3D count as scans; with no data3D there are none, and the
        // check after the loop throws.
        foreach (var scan in Child(root, "data3D")?.Elements() ?? Enumerable.Empty<XElement>())
        {
            var pts = Child(scan, "points");
            // Scans whose points are not a CompressedVector are skipped without a note.
            if (pts == null || (string?)pts.Attribute("type") != "CompressedVector") continue;

            var proto = Child(pts, "prototype");
            var fields = new List<Field>();
            foreach (var f in proto?.Elements() ?? Enumerable.Empty<XElement>())
            {
                var name = f.Name.LocalName;
                switch ((string?)f.Attribute("type"))
                {
                    case "Float":
                        // Floats get Min and Max of 0 and scale 1; their bit width comes from
                        // their kind, not from a range.
                        fields.Add(new Field(name, (string?)f.Attribute("precision") == "single" ? Kind.Float32 : Kind.Float64, 0, 0, 1, 0));
                        break;
                    case "Integer":
                        // A missing or unparsable minimum or maximum falls back to the full long
                        // range.
                        fields.Add(new Field(name, Kind.Integer,
                            IAttr(f, "minimum", long.MinValue), IAttr(f, "maximum", long.MaxValue), 1, 0));
                        break;
                    case "ScaledInteger":
                        fields.Add(new Field(name, Kind.Scaled,
                            IAttr(f, "minimum", long.MinValue), IAttr(f, "maximum", long.MaxValue),
                            DAttr(f, "scale", 1), DAttr(f, "offset", 0)));
                        break;
                    default:
                        throw new PointCloudException($"{source.Name}: a scan's field {name} is a {(string?)f.Attribute("type")}, which E57 points do not have.");
                }
            }

            var names = fields.Select(f => f.Name).ToHashSet();
            bool cart = names.Contains("cartesianX") && names.Contains("cartesianY") && names.Contains("cartesianZ");
            bool sph = names.Contains("sphericalRange") && names.Contains("sphericalAzimuth") && names.Contains("sphericalElevation");
            // A scan needs all three fields of one coordinate set; when both sets are present,
            // Read uses the cartesian one.
            if (!cart && !sph)
            {
                notes.Add($"A scan of {source.Name} has neither cartesian nor spherical coordinates: left out.");
                continue;
            }

            var pose = Child(scan, "pose");
            var rot = Child(pose, "rotation");
            var move = Child(pose, "translation");
            // A missing pose, rotation or component falls back to the identity quaternion (w = 1)
            // and zero translation.
            var r = rot != null
                ? new[] {
                    Number(Child(rot, "w"), 1), Number(Child(rot, "x"), 0),
                    Number(Child(rot, "y"), 0), Number(Child(rot, "z"), 0) }
                : new[] { 1.0, 0, 0, 0 };
            var t = move != null
                ? new[] { Number(Child(move, "x"), 0), Number(Child(move, "y"), 0), Number(Child(move, "z"), 0) }
                : new[] { 0.0, 0.0, 0.0 };

            var lim = Child(scan, "intensityLimits");
            var col = Child(scan, "colorLimits");
            var inten = fields.FirstOrDefault(f => f.Name == "intensity");
            var red = fields.FirstOrDefault(f => f.Name == "colorRed");
            // Each limit falls back on its own to the field's range through Lo and Hi. Only the
            // red limits are read, and Col uses them for green and blue as well.
            double iMin = lim != null ? Number(Child(lim, "intensityMinimum"), Lo(inten)) : Lo(inten);
            double iMax = lim != null ? Number(Child(lim, "intensityMaximum"), Hi(inten)) : Hi(inten);
            double cMin = col != null ? Number(Child(col, "colorRedMinimum"), Lo(red)) : Lo(red);
            double cMax = col != null ? Number(Child(col, "colorRedMaximum"), Hi(red)) : Hi(red);

            // The fallback name numbers scans by how many have been kept so far, so skipped scans
            // leave no gap; fileOffset is physical and is converted in Read.
            _scans.Add(new Scan(
                (string?)Child(scan, "name") ?? $"scan {_scans.Count + 1}",
                long.Parse((string)pts.Attribute("fileOffset")!, CultureInfo.InvariantCulture),
                long.Parse((string)pts.Attribute("recordCount")!, CultureInfo.InvariantCulture),
                fields, r, t, iMin, iMax, cMin, cMax));
        }

        if (_scans.Count == 0)
            throw new PointCloudException($"{source.Name} holds no scans with points.");

        // ASTM's own coordinate metadata, and an EPSG code in it where there is one.
        string cm = (string?)Child(root, "coordinateMetadata") ?? "";
        // The first match in the coordinate metadata supplies the code; for example "epsg: 25832"
        // yields "EPSG:25832".
        var m = EpsgRx().Match(cm);

        // Count is the sum of the recordCount values, so points that Read later drops as invalid
        // are still counted here.
        Header = new PointCloudHeader
        {
            Format = $"E57 1.0, {_scans.Count} scan{(_scans.Count == 1 ? "" : "s")}",
            Count = _scans.Sum(s => s.Count),
            HasColor = _scans.Any(s => s.Fields.Any(f => f.Name == "colorRed")),
            HasIntensity = _scans.Any(s => s.Fields.Any(f => f.Name == "intensity")),
            Crs = m.Success ? "EPSG:" + m.Groups[1].Value : null,
            CrsText = cm.Length > 0 ? cm : null,
            Units = "m",
            Notes = notes,
        };
    }

    #region The checksummed pages

    /// <summary>
    /// Each whole page before the position adds pageSize - 4 data bytes, and the remainder is added
    /// as it is. With a page size of 1024, physical 2100 gives 2 × 1020 + 52 = 2092.
    /// </summary>
    private long Logical(long physical) => physical / _pageSize * (_pageSize - 4) + physical % _pageSize;

    private sealed class Paged(Stream s, long pageSize, string name)
    {
        /// <summary>
        /// One buffer is reused for every page; _loaded records which page it holds, so reads
        /// within one page skip the reload and the checksum check, and -1 means no page yet.
        /// </summary>
        private readonly byte[] _page = new byte[pageSize];
        private long _loaded = -1;

        private long Data => pageSize - 4;

        private void Load(long page)
        {
            if (page == _loaded) return;
            // Seeks to the absolute physical start of the page, so the stream has to support
            // seeking.
            s.Position = page * pageSize;
            if (s.ReadAtLeast(_page, (int)pageSize, false) < pageSize)
                throw new PointCloudException($"{name}: the E57 file ends inside a page.");
            // The checksum is stored big-endian in the last four bytes and is compared with the
            // CRC-32C of the data bytes in front of it.
            uint stored = BinaryPrimitives.ReadUInt32BigEndian(_page.AsSpan((int)Data));
            if (Crc32C(_page.AsSpan(0, (int)Data)) != stored)
                throw new PointCloudException($"{name}: page {page} of the E57 file is damaged (its checksum does not match).");
            _loaded = page;
        }

        public void Read(long logical, Span<byte> dst)
        {
            int done = 0;
            while (done < dst.Length)
            {
                // The logical position is split by the data size. A read copies at most up to the
                // checksum and then goes on at the start of the next page: with Data 1020, 10
                // bytes from logical 1015 take 5 from page 0 and 5 from page 1.
                long page = (logical + done) / Data;
                int inPage = (int)((logical + done) % Data);
                Load(page);
                int n = Math.Min(dst.Length - done, (int)Data - inPage);
                _page.AsSpan(inPage, n).CopyTo(dst.Slice(done));
                done += n;
            }
        }
    }

    // Reflected CRC-32C (Castagnoli), init and xorout 0xFFFFFFFF.
    internal static uint Crc32C(ReadOnlySpan<byte> data)
    {
        // Starts from all ones, and the result is inverted on return.
        uint c = uint.MaxValue;
        foreach (byte b in data) c = CrcTable[(c ^ b) & 0xFF] ^ (c >> 8);
        return ~c;
    }

    #endregion

    #region The points

    /// <summary>
    /// Yields batches lazily and reuses one PointBatch, resetting its Count after each yield, so a
    /// consumer must use a batch before asking for the next one.
    /// </summary>
    public IEnumerable<PointBatch> Read(int batch = 65536, CancellationToken cancel = default)
    {
        using var s = _source.Open();
        var paged = new Paged(s, _pageSize, _source.Name);
        var points = new PointBatch(batch);

        foreach (var scan in _scans)
        {
            // The section header of this scan's points: 16 bytes along, it carries
            // where their data packets begin.
            var head = new byte[32];
            // The first byte of the section header must be 1; the eight bytes at offset 16 hold
            // the physical offset of the first data packet.
            paged.Read(Logical(scan.Offset), head);
            if (head[0] != 1)
                throw new PointCloudException($"{_source.Name}: the points of {scan.Name} are not where its XML says.");
            long packetAt = Logical((long)BinaryPrimitives.ReadUInt64LittleEndian(head.AsSpan(16)));

            // Bytestreams in a packet follow the prototype's order, so stream i always belongs to
            // field i.
            var streams = scan.Fields.Select(f => new Bits(f)).ToArray();

            // Which bytestream is which, with the names ASTM gives them.
            int S(string n) => Array.FindIndex(streams, s => s.Field.Name == n);
            int bitX = S("cartesianX"), bitY = S("cartesianY"), bitZ = S("cartesianZ");
            int bitR = S("sphericalRange"), bitA = S("sphericalAzimuth"), bitE = S("sphericalElevation");
            int bitI = S("intensity"), bitRed = S("colorRed"), bitG = S("colorGreen"), bitB = S("colorBlue");
            int bitInvalidC = S("cartesianInvalidState"), bitInvalidS = S("sphericalInvalidState");

            bool cartesian = bitX >= 0 && bitY >= 0 && bitZ >= 0;

            // pose: world = rotation * local + translation, the rotation a quaternion.
            double qw = scan.Rotation[0], qx = scan.Rotation[1], qy = scan.Rotation[2], qz = scan.Rotation[3];
            { double n = Math.Sqrt(qx * qx + qy * qy + qz * qz + qw * qw); if (n > 0) { qx /= n; qy /= n; qz /= n; qw /= n; } else qw = 1; }
            // Row-major rotation matrix built from the unit quaternion; the rows are applied to x,
            // y and z below.
            var rm = new[] {
                1 - 2 * (qy * qy + qz * qz), 2 * (qx * qy - qw * qz), 2 * (qx * qz + qw * qy),
                2 * (qx * qy + qw * qz), 1 - 2 * (qx * qx + qz * qz), 2 * (qy * qz - qw * qx),
                2 * (qx * qz - qw * qy), 2 * (qy * qz + qw * qx), 1 - 2 * (qx * qx + qy * qy) };
            var tr = scan.Translation;

            var vals = new double[streams.Length];

            // done counts records consumed, including invalid ones, so the loop ends after
            // recordCount records whatever is dropped.
            long done = 0;
            var pkt = new byte[6];
            while (done < scan.Count)
            {
                cancel.ThrowIfCancellationRequested();
                paged.Read(packetAt, pkt);
                byte type = pkt[0];
                // The stored length is one less than the packet's byte length, and packetAt
                // advances by the full length whatever the packet type.
                int length = BinaryPrimitives.ReadUInt16LittleEndian(pkt.AsSpan(2)) + 1;

                // Only data packets (type 1) carry points; index (0) and empty (2) packets are
                // stepped over.
                if (type == 1)
                {
                    ushort declared = BinaryPrimitives.ReadUInt16LittleEndian(pkt.AsSpan(4));
                    if (declared != streams.Length)
                        throw new PointCloudException($"{_source.Name}: a data packet of {scan.Name} has {declared} bytestreams, its prototype {streams.Length}.");

                    var bytes = new byte[length];
                    paged.Read(packetAt, bytes);
                    // The 6-byte header is followed by one 2-byte length per bytestream and then
                    // the bytestreams back to back. With 3 streams the lengths sit at 6, 8 and 10,
                    // and the data starts at 12.
                    int pos = 6 + 2 * declared;
                    for (int i = 0; i < declared; i++)
                    {
                        ushort len = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(6 + 2 * i));
                        streams[i].Append(bytes.AsSpan(pos, len));
                        pos += len;
                    }

                    long left = scan.Count - done;
                    // The stream with the fewest complete values limits how many points this
                    // packet yields; partial values stay buffered for the next packet. The
                    // remaining count keeps padding bits after the last record from being read as
                    // points.
                    long take = Math.Min(left, streams.Min(s => s.Available));
                    for (long q = 0; q < take; q++)
                    {
                        for (int j = 0; j < streams.Length; j++) vals[j] = streams[j].Next();
                        done++;

                        // An invalid state of 2 or more skips the point, but the point was already
                        // counted in done.
                        if (bitInvalidC >= 0 && vals[bitInvalidC] >= 2) continue;
                        if (bitInvalidS >= 0 && vals[bitInvalidS] >= 2) continue;

                        double x, y, z;
                        if (cartesian)
                        {
                            x = vals[bitX]; y = vals[bitY]; z = vals[bitZ];
                        }
                        else
                        {
                            // Azimuth is measured in the XY plane from the x axis, and elevation
                            // up from that plane.
                            double rg = vals[bitR], az = vals[bitA], el = vals[bitE];
                            x = rg * Math.Cos(el) * Math.Cos(az);
                            y = rg * Math.Cos(el) * Math.Sin(az);
                            z = rg * Math.Sin(el);
                        }

                        double wx = rm[0] * x + rm[1] * y + rm[2] * z + tr[0];
                        double wy = rm[3] * x + rm[4] * y + rm[5] * z + tr[1];
                        double wz = rm[6] * x + rm[7] * y + rm[8] * z + tr[2];

                        // Maps intensity linearly onto 0 to 65535; the 1e-12 floor keeps a
                        // zero-width range from dividing by zero. With limits 0 and 1, a value of
                        // 0.5 gives Math.Round(32767.5) = 32768.
                        ushort intensity = bitI >= 0
                            ? (ushort)Math.Clamp(Math.Round((vals[bitI] - scan.IMin) / Math.Max(scan.IMax - scan.IMin, 1e-12) * 65535.0), 0, 65535)
                            : (ushort)0;

                        // The batch is checked before adding, so a full batch is yielded only once
                        // another point arrives; the last partial batch goes out after all the
                        // scans.
                        if (points.Full) { yield return points; points.Count = 0; }
                        points.Add(wx, wy, wz, Col(bitRed, scan, vals), Col(bitG, scan, vals), Col(bitB, scan, vals), intensity, 0);
                    }
                }
                else if (type != 0 && type != 2)
                {
                    throw new PointCloudException($"{_source.Name}: a packet of {scan.Name} is of a kind E57 does not have ({type}).");
                }

                packetAt += length;
            }
        }

        if (points.Count > 0) yield return points;
    }

    /// <summary>
    /// Same linear mapping onto 0 to 255 using the red limits for every channel; with limits 0 and
    /// 255 a value of 128 stays 128, and an absent channel gives 0.
    /// </summary>
    private static ushort Col(int idx, Scan scan, double[] v)
        => idx >= 0
            ? (ushort)Math.Clamp(Math.Round((v[idx] - scan.CMin) / Math.Max(scan.CMax - scan.CMin, 1e-9) * 255.0), 0, 255)
            : (ushort)0;

    // A bit string that need not start on a byte.
    private sealed class Bits(Field f)
    {
        private byte[] _b = new byte[4096];
        private int _len;                  // bytes held
        private long _bit;                 // read position in bits
        public readonly Field Field = f;

        public void Append(ReadOnlySpan<byte> data)
        {
            // Whole bytes already consumed are dropped, and the partially read byte is kept so
            // _bit keeps its offset inside it: _bit 21 drops 2 bytes and becomes 5.
            int drop = (int)(_bit >> 3);
            if (drop > 0) { Buffer.BlockCopy(_b, drop, _b, 0, _len - drop); _len -= drop; _bit -= (long)drop << 3; }
            // The buffer grows to double its size, or to exactly what is needed if that is larger.
            if (_len + data.Length > _b.Length) Array.Resize(ref _b, Math.Max(_b.Length * 2, _len + data.Length));
            data.CopyTo(_b.AsSpan(_len));
            _len += data.Length;
        }

        private readonly int _width = f.Bits;

        /// <summary>
        /// Counts whole values left; a width of 0 is a constant field that uses no bits, so it
        /// never limits how many points a packet yields.
        /// </summary>
        public long Available => _width == 0 ? long.MaxValue : (_len * 8L - _bit) / _width;

        public double Next()
        {
            switch (Field.Kind)
            {
                case Kind.Float32:
                    { float v = BinaryPrimitives.ReadSingleLittleEndian(_b.AsSpan((int)(_bit >> 3))); _bit += 32; return v; }
                case Kind.Float64:
                    { double v = BinaryPrimitives.ReadDoubleLittleEndian(_b.AsSpan((int)(_bit >> 3))); _bit += 64; return v; }
                default:
                    {
                        ulong raw = 0;
                        // Takes bits from the low end of each byte upward and places them from the
                        // least significant bit of raw. Width 21 at _bit 5 takes 3 bits from the
                        // first byte, 8 from the next, 8 from the one after and 2 from the last.
                        for (int left = _width; left > 0;)
                        {
                            int bit = (int)(_bit & 7);
                            int n = Math.Min(8 - bit, left);
                            raw |= (ulong)((_b[_bit >> 3] >> bit) & ((1 << n) - 1)) << (_width - left);
                            left -= n; _bit += n;
                        }
                        // raw is the distance above the minimum. With Min -1000, raw 1500, scale
                        // 0.001 and offset 0, the result is 500 × 0.001 = 0.5.
                        long v = Field.Min + (long)raw;
                        return Field.Kind == Kind.Scaled ? v * Field.Scale + Field.Offset : v;
                    }
            }
        }
    }

    #endregion

    private sealed record Field(string Name, Kind Kind, long Min, long Max, double Scale, double Offset)
    {
        /// <summary>
        /// The width is the number of bits needed to hold Max - Min: for a range of 1000,
        /// LeadingZeroCount gives 54, so 64 - 54 = 10 bits. Equal bounds give 0.
        /// </summary>
        public int Bits => Kind switch
        {
            Kind.Float32 => 32,
            Kind.Float64 => 64,
            _ => Max > Min ? 64 - BitOperations.LeadingZeroCount((ulong)(Max - Min)) : 0,
        };
    }

    /// <summary>
    /// Offset is physical, and Rotation holds w, x, y, z in that order.
    /// </summary>
    private sealed record Scan(string Name, long Offset, long Count, List<Field> Fields,
        double[] Rotation, double[] Translation, double IMin, double IMax, double CMin, double CMax);

    private enum Kind
    {
        Float32,
        Float64,
        Integer,
        Scaled,
    }

    // XML helpers.
    internal static XElement? Child(XElement? e, string name)
        => e?.Elements().FirstOrDefault(c => c.Name.LocalName == name);
    internal static double Number(XElement? e, double fallback = 0)
    {
        // An absent element gives the fallback, blank text gives 0, and unparsable text gives the
        // fallback.
        if (e == null) return fallback;
        if (e.Value.Trim().Length == 0) return 0;
        return double.TryParse(e.Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;
    }
    private static long IAttr(XElement e, string a, long d)
        => long.TryParse((string?)e.Attribute(a), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : d;
    private static double DAttr(XElement e, string a, double d)
        => double.TryParse((string?)e.Attribute(a), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : d;
    /// <summary>
    /// Lo and Hi give a field's value range in output units; floats and absent fields give 0 to 1.
    /// </summary>
    private static double Lo(Field? f) => f is null ? 0 : f.Kind == Kind.Scaled ? f.Min * f.Scale + f.Offset : f.Kind == Kind.Integer ? f.Min : 0;
    private static double Hi(Field? f) => f is null ? 1 : f.Kind == Kind.Scaled ? f.Max * f.Scale + f.Offset : f.Kind == Kind.Integer ? f.Max : 1;

    /// <summary>
    /// Case-insensitive: "EPSG" followed by any quotes, commas, colons or whitespace, then 4 to 6
    /// digits, which are captured.
    /// </summary>
    [GeneratedRegex(@"EPSG[""',:\s]*(\d{4,6})", RegexOptions.IgnoreCase)]
    private static partial Regex EpsgRx();
}
