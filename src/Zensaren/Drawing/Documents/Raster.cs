using System.Buffers.Binary;
using System.IO.Compression;

namespace Zensaren.Drawing.Documents;

/// <summary>A picture as a PDF takes it: JPEG bytes as they are, or PNG decoded to 8-bit samples with its
/// alpha apart.</summary>
public sealed class Raster
{
    public int W { get; private init; }
    public int H { get; private init; }
    /// <summary>DeviceRGB, DeviceGray or DeviceCMYK.</summary>
    public string ColorSpace { get; private init; } = "DeviceRGB";
    public bool Jpeg { get; private init; }
    public byte[] Data { get; private init; } = [];
    public byte[]? Alpha { get; private init; }

    /// <summary>The picture in a PNG (8 bits a sample, not interlaced) or a JPEG file; null for anything else.</summary>
    public static Raster? Read(byte[] bytes)
    {
        // Truncated or malformed files end in one of the caught exceptions and so give null.
        try
        {
            // A JPEG is recognised by its start-of-image marker, and a PNG by its 8-byte
            // signature.
            if (bytes.Length > 4 && bytes[0] == 0xFF && bytes[1] == 0xD8) return Jpg(bytes);
            if (bytes.Length > 8 && bytes.AsSpan(0, 8).SequenceEqual((byte[])[0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]))
                return Png(bytes);
        }
        catch (Exception e) when (e is InvalidDataException or IndexOutOfRangeException or ArgumentException) { }
        return null;
    }

    private static Raster? Jpg(byte[] b)
    {
        // The frame header (SOF0–SOF15, less DHT, JPG and DAC) gives height, width and components.
        for (int i = 2; i + 9 < b.Length;)
        {
            // Segments must follow one another directly; a stray byte before the frame header
            // gives null.
            if (b[i] != 0xFF) return null;
            byte marker = b[i + 1];
            int length = BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(i + 2));
            // The SOF markers are C0–CF, except C4, C8 and CC.
            if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
            {
                // The frame header holds its length (2 bytes), precision (1), height (2), width
                // (2) and then the component count.
                int components = b[i + 9];
                return new Raster
                {
                    H = BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(i + 5)), W = BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(i + 7)),
                    ColorSpace = components switch { 1 => "DeviceGray", 4 => "DeviceCMYK", _ => "DeviceRGB" },
                    Jpeg = true, Data = b,
                };
            }
            // The segment length counts its own two bytes but not the marker's.
            i += 2 + length;
        }
        return null;
    }

    private static Raster? Png(byte[] b)
    {
        // type stays −1 without an IHDR chunk, which maps to no channels and so to null.
        int w = 0, h = 0, type = -1;
        using var idat = new MemoryStream();
        for (int i = 8; i + 8 <= b.Length;)
        {
            // A chunk is its length, a 4-byte type, the data and a 4-byte CRC, hence 12 + length;
            // the CRC is not checked.
            int length = BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(i));
            string kind = System.Text.Encoding.ASCII.GetString(b, i + 4, 4);
            var data = b.AsSpan(i + 8, length);
            if (kind == "IHDR")
            {
                w = BinaryPrimitives.ReadInt32BigEndian(data);
                h = BinaryPrimitives.ReadInt32BigEndian(data[4..]);
                // Only 8-bit samples, without a palette or interlacing, are read.
                if (data[8] != 8 || data[12] != 0) return null;
                type = data[9];
            }
            else if (kind == "IDAT") idat.Write(data);
            else if (kind == "IEND") break;
            i += 12 + length;
        }
        // Grey, RGB, grey+alpha and RGBA; at 8 bits a channel is one byte.
        int channels = type switch { 0 => 1, 2 => 3, 4 => 2, 6 => 4, _ => 0 };
        if (channels == 0 || w <= 0 || h <= 0) return null;
        idat.Position = 0;
        using var z = new ZLibStream(idat, CompressionMode.Decompress);
        using var raw = new MemoryStream();
        z.CopyTo(raw);
        var px = Unfilter(raw.ToArray(), w, h, channels);
        // Grey with alpha keeps one colour byte and RGBA keeps three. Alpha is the last sample of
        // each pixel.
        int colour = channels is 1 or 2 ? 1 : 3;
        bool alpha = channels is 2 or 4;
        var rgb = new byte[w * h * colour];
        var a = alpha ? new byte[w * h] : null;
        for (int p = 0; p < w * h; p++)
        {
            Array.Copy(px, p * channels, rgb, p * colour, colour);
            if (a is not null) a[p] = px[p * channels + channels - 1];
        }
        return new Raster { W = w, H = h, ColorSpace = colour == 1 ? "DeviceGray" : "DeviceRGB", Data = rgb, Alpha = a };
    }

    /// <summary>Undoes PNG's per-row filters (none, sub, up, average, Paeth).</summary>
    private static byte[] Unfilter(byte[] raw, int w, int h, int bpp)
    {
        int stride = w * bpp;
        var o = new byte[stride * h];
        for (int y = 0; y < h; y++)
        {
            // Each row in the inflated data starts with a filter byte, so rows are stride + 1
            // apart.
            int filter = raw[y * (stride + 1)], src = y * (stride + 1) + 1, row = y * stride;
            for (int x = 0; x < stride; x++)
            {
                // bpp counts bytes a pixel. Neighbours to the left of the first pixel or above the
                // first row read as 0.
                int left = x >= bpp ? o[row + x - bpp] : 0, up = y > 0 ? o[row - stride + x] : 0;
                int corner = x >= bpp && y > 0 ? o[row - stride + x - bpp] : 0;
                int add = filter switch
                {
                    1 => left, 2 => up, 3 => (left + up) / 2,
                    4 => Paeth(left, up, corner),
                    _ => 0,
                };
                // The byte cast wraps the sum modulo 256, as the filters require.
                o[row + x] = (byte)(raw[src + x] + add);
            }
        }
        return o;
    }

    private static int Paeth(int a, int b, int c)
    {
        // Ties go to a, then b.
        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }
}
