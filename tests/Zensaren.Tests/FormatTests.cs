/*
 * Tests the readers for file formats: Parquet files, Snappy blocks, Thrift compact structs and
 * .lin line types. Each test writes or hand-builds input, decodes it, and checks the values. It
 * also checks that damaged input throws InvalidDataException, or is skipped where .lin line types
 * allow it.
 */
using ParquetFormat;
using Parquet.Schema;
using Zensaren.Drawing.Import;

namespace Zensaren.Tests;

/// The decoders under the file formats: Parquet files, Snappy pages, Thrift compact structs, .lin line types.
public class FormatTests
{
    [Fact]
    public async Task ParquetReadsBackTheColumnsAServedWriterWrote()
    {
        var schema = new ParquetSchema(new DataField<int>("id"), new DataField<long?>("area"), new DataField<double>("height"),
            new DataField<string>("name"), new DataField<bool>("load"), new DataField<sbyte>("code"));
        // The same rows are written under each codec, so the reader must decode every page
        // compression the writer produces.
        foreach (var codec in new[] { Parquet.CompressionMethod.Snappy, Parquet.CompressionMethod.Gzip, Parquet.CompressionMethod.None })
        {
            using var ms = new MemoryStream();
            await using (var writer = await Parquet.ParquetWriter.CreateAsync(schema, ms, new Parquet.ParquetOptions { CompressionMethod = codec }))
            {
                // Two row groups; the first repeats its names so they are written through a dictionary.
                foreach (var (ids, names) in new[] { (new[] { 1, 2, 3 }, new string?[] { "wall", "wall", null }), (new[] { 4, 5, 6 }, new string?[] { "slab", "ș", "" }) })
                {
                    using var group = writer.CreateRowGroup();
                    await group.WriteAsync<int>(schema.DataFields[0], ids);
                    // Even ids are written as nulls in the nullable long column, and the reader
                    // returns them as 0, giving 1000, 0, 3000, 0, 5000, 0.
                    await group.WriteAsync<long>(schema.DataFields[1], ids.Select(i => i % 2 == 0 ? (long?)null : i * 1000L).ToArray());
                    await group.WriteAsync<double>(schema.DataFields[2], ids.Select(i => i * 0.5).ToArray());
                    await group.WriteAsync(schema.DataFields[3], names);
                    await group.WriteAsync<bool>(schema.DataFields[4], ids.Select(i => i > 2).ToArray());
                    // The sbyte values come back widened into Ints, with the column's Byte flag
                    // set, as checked below.
                    await group.WriteAsync<sbyte>(schema.DataFields[5], ids.Select(i => (sbyte)-i).ToArray());
                }
            }
            // The writer is disposed before this line, so the footer has been written and the
            // stream holds a complete file.
            var columns = ParquetFormat.Parquet.Read(ms.ToArray());
            Assert.Equal(["id", "area", "height", "name", "load", "code"], columns.Select(c => c.Name));
            Assert.Equal([1, 2, 3, 4, 5, 6], columns[0].Ints);
            Assert.Equal([1000L, 0, 3000, 0, 5000, 0], columns[1].Longs);
            Assert.Equal([0.5, 1, 1.5, 2, 2.5, 3], columns[2].Doubles);
            Assert.Equal(new string?[] { "wall", "wall", null, "slab", "ș", "" }, columns[3].Strings!);
            Assert.Equal([false, false, true, true, true, true], columns[4].Bools);
            Assert.True(columns[5].Byte);
            Assert.Equal([-1, -2, -3, -4, -5, -6], columns[5].Ints);
            Assert.False(columns[0].Byte);
        }
        // Not Parquet, or a footer longer than the file, is refused.
        Assert.Throws<InvalidDataException>(() => ParquetFormat.Parquet.Read("PAR1....PAR1"u8.ToArray()));
        // The four bytes before the trailing magic give a footer length of 255 in little-endian
        // order, which is more than this 16-byte file holds.
        Assert.Throws<InvalidDataException>(() => ParquetFormat.Parquet.Read([.. "PAR1"u8, 0, 0, 0, 0, 0xFF, 0, 0, 0, .. "PAR1"u8]));
    }

    [Fact]
    public void SnappyExpandsLiteralsAndOverlappingCopies()
    {
        // Size 9, a literal "abc", then a copy of 6 at offset 3 (one extra offset byte).
        byte[] block = [9, 2 << 2, (byte)'a', (byte)'b', (byte)'c', 1 | (2 << 2), 3];
        // Tag 2 << 2 is a literal of (8 >> 2) + 1 = 3 bytes. Tag 1 | (2 << 2) is a copy with a
        // one-byte offset and length 2 + 4 = 6, so it reads from the output as it grows.
        Assert.Equal("abcabcabc", System.Text.Encoding.ASCII.GetString(SnappyCodec.Decompress(block)));
        // A copy reaching before the start, and a block shorter than it says, are damaged.
        Assert.Throws<InvalidDataException>(() => SnappyCodec.Decompress(new byte[] { 4, 1 | (0 << 2), 9 }));
        // Tag 1 << 2 is a 2-byte literal, so the block yields 2 of its declared 5 bytes.
        Assert.Throws<InvalidDataException>(() => SnappyCodec.Decompress(new byte[] { 5, 1 << 2, 1, 2 }));
    }

    [Fact]
    public void ThriftReadsWhatTheWriterWrote()
    {
        var bytes = new Thrift.Writer().Int(1, -7).Text(2, "page").Begin(4).Long(1, 1L << 40).End()
            .BeginList(5, Thrift.TI32, 3).ListInt(1).ListInt(2).ListInt(3).Finish().ToArray();
        var f = new Thrift.Reader(bytes, 0).ReadStruct();
        Assert.Equal(-7, f.Int(1));
        Assert.Equal("page", f.Text(2));
        Assert.Equal(1L << 40, f.Sub(4)!.Long(1));
        // The list holds i32 values, but the reader gives them back boxed as long.
        Assert.Equal(new object[] { 1L, 2L, 3L }, f.Items(5));
        // A field that was never written reads as 0.
        Assert.Equal(0, f.Int(9));
        // Cut short, or a list longer than the data, is refused.
        Assert.Throws<InvalidDataException>(() => new Thrift.Reader(bytes[..4], 0).ReadStruct());
        // In compact form, 0x19 is field 1 of list type. 0xF5 means i32 items whose count follows
        // as a varint, and 0xFF 0x7F gives 16383 items with no data behind them.
        Assert.Throws<InvalidDataException>(() => new Thrift.Reader([0x19, 0xF5, 0xFF, 0x7F], 0).ReadStruct());
    }

    [Fact]
    public void LinFileConvertsToMillimetresAndSkipsWhatHasNoGap()
    {
        var skipped = new List<string>();
        // A scale of 25.4 takes inch units to millimetres.
        var types = LinFile.Parse("""
            ;; test
            *DASHDOT, Dash dot __ . __
            A,.5,-.25,0,-.25
            *SOLIDONLY
            A,1
            *FENCE,Fence with text
            A,.25,-.1,["X",STANDARD,S=.1],-.1
            """, 25.4, skipped);
        Assert.Equal(["SOLIDONLY"], skipped);
        Assert.Equal(2, types.Count);
        Assert.Equal("Dash dot __ . __", types[0].Description);
        // Gaps are stored as positive lengths, and a zero-length dot becomes 0.1.
        Assert.Equal(new[] { 12.7, 6.35, 0.1, 6.35 }, types[0].Dashes);
        Assert.True(types[1].Complex);
        // The text element is dropped, and the two 0.1 gaps around it merge into one gap of 5.08.
        Assert.Equal(new[] { 6.35, 5.08 }, types[1].Dashes);
        // A pattern starting with a gap is turned to start with a dash; a long one is capped.
        Assert.Equal(new[] { 2.0, 3.0 }, LinFile.Dashes([-1, 2, -2]));
        Assert.Equal(new[] { 99.9, 1.0 }, LinFile.Dashes([500, -1]));
        // Writing and then parsing at scale 1 must give back the same millimetre dashes.
        Assert.Equal(types[0].Dashes, LinFile.Parse(LinFile.Write([(types[0].Name, null, types[0].Dashes)]), 1)[0].Dashes);
    }
}
