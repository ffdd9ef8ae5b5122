/*
 * Reads a Parquet file from a byte array into a list of ParquetColumn objects. Read checks the
 * magic bytes and footer length, then parses the Thrift footer into Fields, looked up by Parquet
 * field id. From the footer it takes the schema leaves, then each row group's column chunks.
 * ReadChunk walks each chunk's pages, while Decompress, Hybrid, PlainValues and Delta decode page
 * bodies into typed arrays. Those arrays are joined per chunk and then per column. TypeOf,
 * WritePlain, Compress and WriteVarint cover the writing direction: plain value layout, optional
 * Brotli compression and unsigned varints.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using static ParquetFormat.Thrift;

namespace ParquetFormat;

/// <summary>Parquet, read without the Parquet.NET package.
/// This subset covers flat (non-nested) columns, RLE / bit-packing hybrid definition levels
/// (for optional columns), the PLAIN, dictionary, RLE and DELTA_BINARY_PACKED page encodings,
/// and UNCOMPRESSED, GZIP, BROTLI or SNAPPY pages. Where Brotli is not supported, a model
/// compressed with it is refused with an honest message.</summary>
public static class Parquet
{
    /// <summary>
    /// The 4-byte marker that must open and close the file; Read checks both ends.
    /// </summary>
    private static readonly byte[] Magic = "PAR1"u8.ToArray();

    /// <summary>
    /// Parquet physical type numbers as stored in the metadata. Types not listed here, such as 3
    /// and 7, reach the default branches and throw.
    /// </summary>
    private const int Boolean = 0, Int32 = 1, Int64 = 2, Float = 4, Double = 5, ByteArray = 6;
    /// <summary>
    /// Parquet page encoding numbers, matched against the encoding field of each data page header.
    /// </summary>
    private const int Plain = 0, PlainDictionary = 2, Rle = 3, BitPacked = 4, DeltaBinaryPacked = 5, RleDictionary = 8;

    /// <summary>
    /// Parquet compression codec numbers, as stored in a column chunk's metadata.
    /// </summary>
    public const int Uncompressed = 0, Snappy = 1, Gzip = 2, Brotli = 4;

    /// <summary>Parses a Parquet file into its columns.</summary>
    public static List<ParquetColumn> Read(byte[] file)
    {
        // 12 bytes is the minimum: a leading PAR1, a 4-byte footer length and a trailing PAR1.
        if (file.Length < 12 || !file.AsSpan(0, 4).SequenceEqual(Magic) || !file.AsSpan(file.Length - 4).SequenceEqual(Magic))
            throw new InvalidDataException("not a Parquet file");
        // The footer length sits in the 4 bytes just before the trailing magic.
        var metaLength = BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(file.Length - 8));
        if (metaLength <= 0 || metaLength > file.Length - 12)
            throw new InvalidDataException("its metadata is damaged");

        // The footer ends where the length field begins. For example, a 1000-byte file with
        // metaLength 200 has its metadata starting at offset 792.
        var fileMeta = new Reader(file, file.Length - 8 - metaLength).ReadStruct();
        // Field 2 of FileMetaData is the flattened schema list. Its first element is the root; the
        // rest are the columns in order.
        var schema = fileMeta.Items(2).OfType<Fields>().ToList();
        if (schema.Count == 0)
            throw new InvalidDataException("it has no schema");
        var leaves = schema.Skip(1).ToList();                // index 0 is the root
        // Field 5 is num_children. Any leaf with children means the schema is nested, which this
        // reader does not handle.
        if (leaves.Any(s => s.Int(5) > 0))
            throw new InvalidDataException("it has nested columns, which Zensaren does not read");

        // Field 4 is the column name. A missing name becomes the empty string rather than null.
        var columns = leaves.Select(s => new ParquetColumn(s.Text(4) ?? "")).ToList();
        for (var c = 0; c < leaves.Count; c++)
        {
            // Field 10 is the logical type, its field 10 the INTEGER annotation, and that struct's
            // field 1 the bit width. A width of 8 marks a byte-sized integer.
            var converted = leaves[c].Sub(10)?.Sub(10)?.Long(1) == 8; // INTEGER(8)
            if (!converted)
            {
                // Without a logical type, the older converted_type (field 6) is checked. The
                // default -1 matches neither 11 nor 15.
                var type = leaves[c].Int(6, -1);
                converted = type is 11 or 15;                // UINT_8, INT_8
            }
            columns[c].Byte = converted;
        }
        // One list per column, collecting one decoded array per row group.
        var data = columns.Select(_ => new List<Array>()).ToList();

        // Field 4 holds the row groups, and field 1 of each holds its column chunks, in schema
        // leaf order.
        foreach (var row in fileMeta.Items(4).OfType<Fields>())
        {
            var chunks = row.Items(1).OfType<Fields>().ToList();
            // Both bounds are checked so that a row group listing more chunks than there are
            // leaves cannot index past the schema.
            for (var c = 0; c < chunks.Count && c < leaves.Count; c++)
            {
                // Field 3 of a column chunk is its ColumnMetaData, which carries the type, codec,
                // value count and page offsets.
                var md = chunks[c].Sub(3) ?? throw new InvalidDataException("a column chunk has no metadata");
                // Repetition type 1 is OPTIONAL. Only optional columns carry definition levels in
                // their pages.
                var optional = leaves[c].Int(3) == 1;
                data[c].Add(ReadChunk(file, md, optional));
            }
        }

        for (var c = 0; c < columns.Count; c++)
            Assign(columns[c], leaves[c].Int(1), data[c]);
        return columns;
    }

    /// <summary>The column’s values are concatenated chunk by chunk into one array of the
    /// column’s physical type.</summary>
    private static void Assign(ParquetColumn col, int type, List<Array> parts)
    {
        // Exactly one typed array is set per column. A chunk whose array type differs from the
        // schema type makes the cast in Concat throw.
        switch (type)
        {
            case Boolean: col.Bools = Concat<bool>(); break;
            case Int32: col.Ints = Concat<int>(); break;
            case Int64: col.Longs = Concat<long>(); break;
            case Float: col.Floats = Concat<float>(); break;
            case Double: col.Doubles = Concat<double>(); break;
            case ByteArray: col.Strings = Concat<string>(); break;
            default: throw new InvalidDataException($"column „{col.Name}” has a physical type ({type}) Zensaren does not read");
        }

        T[] Concat<T>() => parts.SelectMany(p => (T[])p).ToArray();
    }

    /// <summary>One column chunk: walks its pages (dictionary first as it happens) until the value
    /// count in the metadata is reached.</summary>
    private static Array ReadChunk(byte[] file, Fields md, bool optional)
    {
        // Field 1 is the physical type, used to decode both the dictionary and the data pages.
        var type = md.Int(1);               // Type
        var codec = md.Int(4);              // codec
        var total = md.Long(5);             // num_values
        // A dictionary page precedes the data pages, so reading starts at dictionary_page_offset
        // (field 11) when it is present and positive. Otherwise it starts at data_page_offset
        // (field 9).
        long offset = md.Long(11) is long dict and > 0 ? dict : md.Long(9);
        var pos = (int)offset;

        Array dictionary = null;
        var parts = new List<Array>();        // one array per page
        long seen = 0;
        // Only data pages add to seen, so the loop ends once their value counts reach the chunk's
        // num_values. Page types not handled by the switch are skipped, because pos has already
        // moved past their body.
        while (seen < total)
        {
            var reader = new Reader(file, pos);
            var header = reader.ReadStruct();
            // The page header has no fixed length, so the body starts wherever the Thrift reader
            // stopped.
            pos = reader.Position;
            var compressed = header.Int(3);   // compressed_page_size
            var uncompressed = header.Int(2); // uncompressed_page_size
            // This guard keeps the slice below inside the file even when the header is damaged.
            if (compressed < 0 || pos + compressed > file.Length)
                throw new InvalidDataException("a page runs past the end of the file");
            var body = file.AsSpan(pos, compressed);
            pos += compressed;

            switch (header.Int(1))             // type
            {
                case 2: // DICTIONARY_PAGE
                    {
                        var here = header.Sub(7);
                        var raw = Decompress(body, codec, uncompressed);
                        var at = 0;
                        // Dictionary entries are always plain-encoded in the column's physical
                        // type. Later pages in the same chunk index into them.
                        dictionary = PlainValues(raw, ref at, type, here.Int(1)); // num_values
                        break;
                    }
                case 0: // DATA_PAGE (v1)
                    {
                        var here = header.Sub(5);
                        var n = here.Int(1); // num_values
                        var raw = Decompress(body, codec, uncompressed);
                        var at = 0;
                        bool[] defined = null;
                        if (optional)
                        {
                            // In a v1 page, the definition levels are inside the (decompressed)
                            // body behind a 4-byte length prefix. For a flat optional column the
                            // maximum level is 1, so the bit width is 1 and level 1 means present.
                            var levelBytes = BinaryPrimitives.ReadInt32LittleEndian(raw.AsSpan(at));
                            at += 4;
                            defined = Hybrid(raw.AsSpan(at, levelBytes), 1, n).Select(v => v == 1).ToArray();
                            at += levelBytes;
                        }
                        // Field 2 of DataPageHeader is the encoding of the values that follow the
                        // levels.
                        parts.Add(Page(raw, at, here.Int(2), type, n, defined, dictionary));
                        seen += n;
                        break;
                    }
                case 3: // DATA_PAGE_V2
                    {
                        var here = header.Sub(8);
                        var n = here.Int(1);
                        var defLen = here.Int(5);
                        var repLen = here.Int(6);
                        // In a v2 page, repetition levels and then definition levels come first
                        // and are never compressed. Their byte lengths are fields 6 and 5.
                        var levels = body.Slice(0, repLen + defLen);
                        bool[] defined = optional && defLen > 0
                            ? Hybrid(levels.Slice(repLen, defLen), 1, n).Select(v => v == 1).ToArray()
                            : null;
                        var payload = body.Slice(repLen + defLen);
                        // is_compressed defaults to true when absent. The uncompressed size covers
                        // the levels as well, so their lengths are subtracted.
                        var raw = here.Bool(7, true) // is_compressed
                            ? Decompress(payload, codec, uncompressed - repLen - defLen)
                            : payload.ToArray();
                        parts.Add(Page(raw, 0, here.Int(4), type, n, defined, dictionary));
                        seen += n;
                        break;
                    }
            }
        }
        // Pages are joined in file order, so the result has one entry per row of the chunk.
        return Concat(type, parts);
    }

    /// <summary>Concatenates the per-page arrays of one column.</summary>
    private static Array Concat(int type, List<Array> parts) => type switch
    {
        Boolean => parts.SelectMany(p => (bool[])p).ToArray(),
        Int32 => parts.SelectMany(p => (int[])p).ToArray(),
        Int64 => parts.SelectMany(p => (long[])p).ToArray(),
        Float => parts.SelectMany(p => (float[])p).ToArray(),
        Double => parts.SelectMany(p => (double[])p).ToArray(),
        ByteArray => parts.SelectMany(p => (string[])p).ToArray(),
        _ => throw new InvalidDataException($"a physical type ({type}) Zensaren does not read"),
    };

    /// <summary>One data page: decodes its present values and, in an optional column, lays them
    /// back out into one slot per row.</summary>
    private static Array Page(byte[] data, int at, int encoding, int type, int n, bool[] defined, Array dictionary)
    {
        // In an optional column, only rows whose definition level is 1 have a stored value.
        var present = defined is null ? n : defined.Count(x => x);
        Array values = encoding switch
        {
            Plain => PlainValues(data, ref at, type, present),
            PlainDictionary or RleDictionary => dictionaryValues(),
            Rle when type == Boolean =>
                Hybrid(data.AsSpan(at + 4, BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(at))), 1, present).Select(v => v == 1).ToArray(),
            DeltaBinaryPacked => DeltaValues(),
            _ => throw new InvalidDataException($"an encoding ({encoding}) Zensaren does not read"),
        };

        // A required column needs no spreading: each decoded value is already one row.
        if (defined is null)
            return values;
        // Absent rows keep the element type's default: 0, false or null. For example, n=4 with
        // defined [T,F,T,T] and values [a,b,c] gives [a, default, b, c].
        var full = Array.CreateInstance(values.GetType().GetElementType(), n);
        for (int row = 0, got = 0; row < n; row++)
            if (defined[row])
                full.SetValue(values.GetValue(got++), row);
        return full;

        // A local function, so the dictionary check only runs for dictionary-encoded pages.
        Array dictionaryValues()
        {
            if (dictionary is null)
                throw new InvalidDataException("a dictionary-encoded page has no dictionary");
            // A dictionary page's indices are preceded by one byte giving their bit width. The
            // indices themselves are a hybrid run of that width.
            var width = data[at];
            var ids = Hybrid(data.AsSpan(at + 1), width, present);
            var a = Array.CreateInstance(dictionary.GetType().GetElementType(), present);
            for (var i = 0; i < present; i++)
                a.SetValue(dictionary.GetValue(ids[i]), i);
            return a;
        }

        Array DeltaValues()
        {
            // Delta decoding yields longs. INT32 columns narrow each value back to int.
            var longs = Delta(data, ref at, present);
            return type switch
            {
                Int64 => longs,
                Int32 => longs.Select(v => (int)v).ToArray(),
                _ => throw new InvalidDataException("DELTA_BINARY_PACKED on a non-integer column"),
            };
        }
    }

    /// <summary>Plain values: fixed-width little-endian for the numeric types, bit-packed bits for
    /// booleans, 4-byte length prefixes for UTF-8 strings and BYTE_ARRAYs.</summary>
    private static Array PlainValues(byte[] data, ref int at, int type, int n)
    {
        // BYTE_ARRAY uses 4, the size of its length prefix, as a minimum per value, so the check
        // below rejects counts that could never fit.
        var width = type switch { Int32 or Float or ByteArray => 4, Int64 or Double => 8, _ => 0 };
        // Booleans pack eight to a byte, so 10 values need 2 bytes. The arithmetic is done in long
        // so a large n cannot overflow.
        var need = type == Boolean ? ((long)n + 7) / 8 : (long)n * width;
        if (n < 0 || at < 0 || need > data.Length - at)
            throw new InvalidDataException("a page holds fewer values than it claims");
        switch (type)
        {
            case Int32:
                {
                    var v = new int[n];
                    // The shared at cursor advances past each value, so the caller learns where
                    // the plain data ended.
                    for (var i = 0; i < n; ++i, at += 4) v[i] = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(at));
                    return v;
                }
            case Int64:
                {
                    var v = new long[n];
                    for (var i = 0; i < n; ++i, at += 8) v[i] = BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(at));
                    return v;
                }
            case Float:
                {
                    var v = new float[n];
                    for (var i = 0; i < n; ++i, at += 4) v[i] = BinaryPrimitives.ReadSingleLittleEndian(data.AsSpan(at));
                    return v;
                }
            case Double:
                {
                    var v = new double[n];
                    for (var i = 0; i < n; ++i, at += 8) v[i] = BinaryPrimitives.ReadDoubleLittleEndian(data.AsSpan(at));
                    return v;
                }
            case Boolean:
                {
                    var v = new bool[n];
                    // Bit i is bit (i & 7) of byte i >> 3, lowest bit first. Value 9 is therefore
                    // bit 1 of byte 1.
                    for (var i = 0; i < n; ++i) v[i] = (data[at + (i >> 3)] >> (i & 7) & 1) == 1;
                    at += (n + 7) / 8;
                    return v;
                }
            case ByteArray:
                {
                    var v = new string[n];
                    for (var i = 0; i < n; ++i)
                    {
                        var len = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(at));
                        at += 4;
                        // Each length is checked before decoding, so a damaged prefix cannot read
                        // past the page.
                        if (len < 0 || at + len > data.Length)
                            throw new InvalidDataException("a string runs past its page");
                        v[i] = System.Text.Encoding.UTF8.GetString(data, at, len);
                        at += len;
                    }
                    return v;
                }
            default:
                throw new InvalidDataException($"a physical type ({type}) Zensaren does not read");
        }
    }

    /// <summary>The RLE / bit-packing hybrid: count-tagged runs of a constant value (repeated in
    /// whole one-byte values) and counts divisible by 8 of bit-packed bits.</summary>
    private static int[] Hybrid(ReadOnlySpan<byte> data, int width, int n)
    {
        var v = new int[n];
        var at = 0;
        var got = 0;
        // An RLE run stores its value in the fewest whole bytes holding width bits. For example,
        // width 1 to 8 uses 1 byte and width 9 uses 2.
        var bytes = (width + 7) / 8;
        // If the data ends before n values, the remaining entries stay 0.
        while (got < n && at < data.Length)
        {
            ulong header = 0;
            // The run header is an unsigned varint: seven bits per byte, low first.
            for (var shift = 0; ; shift += 7)
            {
                var b = data[at++];
                header |= (ulong)(b & 0x7f) << shift;
                if ((b & 0x80) == 0) break;
            }
            // A low header bit of 1 marks a bit-packed run, and 0 marks an RLE run.
            if ((header & 1) == 1)
            {
                // A bit-packed header counts groups of eight values. Header 0x03 with width 3
                // means 1 group, 8 values, taking 3 bytes.
                var count = (int)(header >> 1) * 8;   // the header counts groups of eight
                var bit = 0L;
                for (var i = 0; i < count; ++i)
                {
                    var value = 0;
                    for (var b = 0; b < width; ++b, ++bit)
                        if ((data[at + (int)(bit >> 3)] >> (int)(bit & 7) & 1) == 1)
                            value |= 1 << b;
                    // Padding values in the last group beyond n are read but not stored.
                    if (got < n) v[got++] = value;
                }
                // Each group of eight values at width w takes exactly w bytes.
                at += (int)(header >> 1) * width;
            }
            else
            {
                // For example, header 0x0A is a run of 5 copies of the value that follows.
                var count = (int)(header >> 1);
                var value = 0;
                // The run value is stored little-endian.
                for (var b = 0; b < bytes; ++b) value |= data[at + b] << (8 * b);
                at += bytes;
                for (var i = 0; i < count && got < n; ++i) v[got++] = value;
            }
        }
        return v;
    }

    /// <summary>DELTA_BINARY_PACKED: a varint header and first value, then blocks of miniblocks
    /// of differences.</summary>
    private static long[] Delta(byte[] data, ref int at, int n)
    {
        // The same varint layout as the hybrid run header, read from the shared cursor.
        ulong Uvarint(ref int at) { ulong v = 0; for (var shift = 0; ; shift += 7) { var b = data[at++]; v |= (ulong)(b & 0x7f) << shift; if ((b & 0x80) == 0) return v; } }
        // Zigzag maps 0, 1, 2, 3 to 0, -1, 1, -2, so small negative numbers stay short.
        long Zigzag(ref int at) { var u = Uvarint(ref at); return (long)(u >> 1) ^ -(long)(u & 1); }

        // The header holds, in order: values per block, miniblocks per block, total value count
        // and the zigzag first value.
        var block = (int)Uvarint(ref at);
        var miniblocks = (int)Uvarint(ref at);
        var total = (int)Uvarint(ref at);
        var v = new long[Math.Max(n, 0)];
        // With no values, the array stays empty or zeroed and no further bytes are consumed.
        if (total == 0 || n == 0) return v;
        long last = Zigzag(ref at);
        v[0] = last;
        // The number of values per miniblock. For example, 128 per block and 4 miniblocks give 32.
        var per = block / Math.Max(1, miniblocks);
        for (var produced = 1; produced < total && produced < n;)
        {
            // Each block opens with its minimum delta, then one bit-width byte per miniblock.
            var min = Zigzag(ref at);
            var widths = data.AsSpan(at, miniblocks).ToArray();
            at += miniblocks;
            for (var m = 0; m < miniblocks && produced < total; ++m)
            {
                var width = widths[m];
                var bit = 0L;
                for (var i = 0; i < per; ++i)
                {
                    ulong d = 0;
                    for (var b = 0; b < width; ++b, ++bit)
                        if ((data[at + (int)(bit >> 3)] >> (int)(bit & 7) & 1) == 1)
                            d |= 1UL << b;
                    if (produced < total && produced < n)
                    {
                        // Each value is the previous one plus the block minimum plus the packed
                        // offset. From 7 with a minimum of -1 and offsets 0 and 2, this gives 6
                        // and then 7.
                        last += min + (long)d;
                        v[produced++] = last;
                    }
                }
                // A miniblock always occupies per*width bits, including padding. With 32 values at
                // 3 bits, that is 12 bytes.
                at += per * width / 8;
            }
        }
        return v;
    }

    /// <summary>A compressed body, by its column-chunk codec.</summary>
    private static byte[] Decompress(ReadOnlySpan<byte> raw, int codec, int size)
    {
        switch (codec)
        {
            case Uncompressed:
                return raw.ToArray();
            case Snappy:
                return SnappyCodec.Decompress(raw);
            case Gzip:
                // The expected size is used only as the initial capacity; the actual length comes
                // from the stream.
                using (var inflater = new GZipStream(new MemoryStream(raw.ToArray()), CompressionMode.Decompress))
                using (var output = new MemoryStream(Math.Max(size, 0)))
                {
                    inflater.CopyTo(output);
                    return output.ToArray();
                }
            case Brotli:
                // Where BrotliDecoder is missing (NET Standard) this throws PlatformNotSupportedException,
                // which would surface as a raw type name in a message box; the honest refusal instead.
                var inflated = new byte[Math.Max(size, 0)];
                try
                {
                    if (BrotliDecoder.TryDecompress(raw, inflated, out var written) && written == inflated.Length)
                        return inflated;
                }
                catch (PlatformNotSupportedException)
                {
                    throw new InvalidDataException("its pages are Brotli-compressed, which this build of Zensaren cannot read (the desktop app can)");
                }
                throw new InvalidDataException("a Brotli page is damaged");
            default:
                // Known but unsupported codec numbers get a specific message; any other number is
                // reported as it is.
                throw new InvalidDataException(codec switch
                {
                    6 => "its pages are ZSTD-compressed, which Zensaren does not read",
                    5 or 7 => "its pages are LZ4-compressed, which Zensaren does not read",
                    _ => $"a compression ({codec}) Zensaren does not read",
                });
        }
    }

    /// <summary>The Parquet type of a container column; string is the only BYTE_ARRAY column written.</summary>
    private static (int type, bool converted) TypeOf(ParquetColumn c) =>
        c.Strings is not null ? (ByteArray, true) : c.Ints is not null ? (Int32, false) :
        c.Longs is not null ? (Int64, false) : c.Floats is not null ? (Float, false) :
        c.Doubles is not null ? (Double, false) : c.Bools is not null ? (Boolean, false) : (Int32, false);

    /// <summary>
    /// Writes values in the same plain layouts that PlainValues reads back, using buf as scratch
    /// space for the fixed-width types.
    /// </summary>
    private static void WritePlain(Stream o, ParquetColumn c, int type)
    {
        Span<byte> buf = stackalloc byte[8];
        switch (type)
        {
            // A null int array writes nothing, whereas the other types require their array to be
            // set.
            case Int32: foreach (var v in c.Ints ?? []) { BinaryPrimitives.WriteInt32LittleEndian(buf, v); o.Write(buf[..4]); } break;
            case Int64: foreach (var v in c.Longs) { BinaryPrimitives.WriteInt64LittleEndian(buf, v); o.Write(buf); } break;
            case Float: foreach (var v in c.Floats) { BinaryPrimitives.WriteSingleLittleEndian(buf, v); o.Write(buf[..4]); } break;
            case Double: foreach (var v in c.Doubles) { BinaryPrimitives.WriteDoubleLittleEndian(buf, v); o.Write(buf); } break;
            case Boolean:
                var flags = c.Bools;
                // Eight flags per byte, lowest bit first. A final partial byte is padded with
                // zeros.
                for (var i = 0; i < flags.Length; i += 8)
                {
                    byte b = 0;
                    for (var j = 0; j < 8 && i + j < flags.Length; ++j) if (flags[i + j]) b |= (byte)(1 << j);
                    o.WriteByte(b);
                }
                break;
            case ByteArray:
                foreach (var s in c.Strings)
                {
                    // Null strings are skipped, so fewer values are written than the array has
                    // entries. The definition levels must account for the gap.
                    if (s is null) continue;            // optional columns do not store their nulls
                    var bytes = System.Text.Encoding.UTF8.GetBytes(s);
                    BinaryPrimitives.WriteInt32LittleEndian(buf, bytes.Length);
                    o.Write(buf[..4]);
                    o.Write(bytes);
                }
                break;
        }
    }

    /// <summary>
    /// Only Brotli is attempted. Callers must store the returned codec, because it can differ from
    /// the one requested.
    /// </summary>
    private static (byte[] data, int codec) Compress(byte[] raw, int codec)
    {
        // An empty body or any other codec is written uncompressed.
        if (codec != Brotli || raw.Length == 0)
            return (raw, Uncompressed);
        // BrotliEncoder is absent in the .NET Standard build; writing then falls back to UNCOMPRESSED,
        // which is equally valid.
        try
        {
            // Sizing the buffer to the library's worst case means TryCompress should not fail for
            // lack of space.
            var bound = new byte[BrotliEncoder.GetMaxCompressedLength(raw.Length)];
            // Window 22 allows back-references up to 2^22 bytes. bound[..written] copies out just
            // the compressed bytes.
            if (BrotliEncoder.TryCompress(raw, bound, out var written, quality: 6, window: 22))
                return (bound[..written], Brotli);
        }
        catch (PlatformNotSupportedException) { /* fall through to the uncompressed page */ }
        return (raw, Uncompressed);
    }

    /// <summary>An unsigned varint: seven bits a byte, low bits first, the high bit marking that
    /// more bytes follow.</summary>
    private static void WriteVarint(Stream o, ulong v)
    {
        // For example, 300 is written as 0xAC, 0x02.
        while (v >= 128) { o.WriteByte((byte)(v | 128)); v >>= 7; }
        o.WriteByte((byte)v);
    }
}
