using System.Buffers.Binary;

namespace ParquetFormat;

/// <summary>Decompression of Snappy, as compressed Parquet pages use it. A compressed Parquet
/// page is a plain Snappy block, without the framing a .sz file has.</summary>
public static class SnappyCodec
{
    /// <summary>Decompresses one Snappy block (literals and the three copy kinds).</summary>
    public static byte[] Decompress(ReadOnlySpan<byte> src)
    {
        var at = 0;
        // A truncated varint runs off the span and throws.
        ulong total = 0;                       // the uncompressed size, a varint up front
        for (var shift = 0; ; shift += 7)
        {
            var b = src[at++];
            total |= (ulong)(b & 0x7f) << shift;
            if ((b & 0x80) == 0) break;
        }
        if (total > int.MaxValue)
            throw new InvalidDataException("a Snappy block is too large");
        // The densest element is a copy of 64 bytes spelled in three, so no block expands more
        // than about 21-fold.
        if (total > (ulong)(src.Length - at) * 22)
            throw new InvalidDataException("a Snappy block is damaged");

        // The output is allocated at its declared size once, and every copy is checked against it.
        var output = new byte[total];
        var p = 0;

        void Copy(int len, int offset)
        {
            // Overlong copies extend a repeating run byte by byte.
            if (offset <= 0 || offset > p || p + len > output.Length)
                throw new InvalidDataException("a Snappy block is damaged");
            // This must stay byte by byte. With offset 1 and length 5, each byte copies the one
            // just written.
            for (var i = 0; i < len; ++i, ++p) output[p] = output[p - offset];
        }

        while (at < src.Length)
        {
            var tag = src[at++];
            switch (tag & 3)
            {
                case 0:                        // literal run
                    // The 6 high tag bits give lengths 1 to 64. Values 61 to 64 mean 1 to 4
                    // little-endian bytes holding the length minus one.
                    var len = (tag >> 2) + 1;
                    if (len > 60)              // lengths above 60 spell out 1–4 more bytes
                    {
                        var extra = len - 60;
                        len = 0;
                        for (var i = 0; i < extra; ++i) len |= src[at++] << (8 * i);
                        ++len;
                    }
                    // Slicing throws if a literal runs past the input or the output, rather than
                    // truncating.
                    src.Slice(at, len).CopyTo(output.AsSpan(p));
                    at += len;
                    p += len;
                    break;
                case 1:                        // copy, one extra offset byte
                    // This kind has length 4 to 11 and an 11-bit offset. For example, tag 0x25
                    // gives length 5 and offset 256 plus the next byte.
                    Copy(4 + ((tag >> 2) & 7), (tag >> 5) << 8 | src[at++]);
                    break;
                case 2:                        // copy, a 2-byte offset
                    Copy((tag >> 2) + 1, src[at] | src[at + 1] << 8);
                    at += 2;
                    break;
                default:                       // copy, a 4-byte offset
                    // A 4-byte offset with the top bit set comes out negative and is rejected by
                    // the offset check.
                    Copy((tag >> 2) + 1, src[at] | src[at + 1] << 8 | src[at + 2] << 16 | src[at + 3] << 24);
                    at += 4;
                    break;
            }
        }
        // A block that ends before its declared size is damaged, even if every element was valid.
        if (p != output.Length)
            throw new InvalidDataException("a Snappy block is damaged");
        return output;
    }
}
