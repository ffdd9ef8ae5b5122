using System.Buffers.Binary;
using System.Text;

namespace Zensaren.Mesh;

public static partial class UsdWriter
{
    /// <summary>
    /// A USDZ archive: a zip whose files are stored, not compressed, in the order given, each one's
    /// data starting on a multiple of 64 bytes so a reader can map it in place. The padding rides in
    /// an extra field of the local header.
    /// </summary>
    private static byte[] Package(List<(string Path, byte[] Data)> files)
    {
        using var zip = new MemoryStream();
        var central = new MemoryStream();
        Span<byte> h = stackalloc byte[46];
        foreach (var (path, data) in files)
        {
            byte[] name = Encoding.UTF8.GetBytes(path);
            uint crc = Crc32(data), at = (uint)zip.Length;
            // Local header (30 bytes), the name, then an extra field (4 bytes of its own header) that pads to 64.
            int pad = (int)((64 - (zip.Length + 30 + name.Length + 4) % 64) % 64);
            h.Clear();
            BinaryPrimitives.WriteUInt32LittleEndian(h, 0x04034b50);
            BinaryPrimitives.WriteUInt16LittleEndian(h[4..], 20);
            BinaryPrimitives.WriteUInt16LittleEndian(h[12..], 0x21);               // 1980-01-01
            BinaryPrimitives.WriteUInt32LittleEndian(h[14..], crc);
            BinaryPrimitives.WriteUInt32LittleEndian(h[18..], (uint)data.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(h[22..], (uint)data.Length);
            BinaryPrimitives.WriteUInt16LittleEndian(h[26..], (ushort)name.Length);
            BinaryPrimitives.WriteUInt16LittleEndian(h[28..], (ushort)(4 + pad));
            zip.Write(h[..30]);
            zip.Write(name);
            zip.Write([0x86, 0x19, (byte)pad, 0]);
            zip.Write(new byte[pad]);
            zip.Write(data);

            h.Clear();
            BinaryPrimitives.WriteUInt32LittleEndian(h, 0x02014b50);
            BinaryPrimitives.WriteUInt16LittleEndian(h[4..], 20);
            BinaryPrimitives.WriteUInt16LittleEndian(h[6..], 20);
            BinaryPrimitives.WriteUInt16LittleEndian(h[14..], 0x21);
            BinaryPrimitives.WriteUInt32LittleEndian(h[16..], crc);
            BinaryPrimitives.WriteUInt32LittleEndian(h[20..], (uint)data.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(h[24..], (uint)data.Length);
            BinaryPrimitives.WriteUInt16LittleEndian(h[28..], (ushort)name.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(h[42..], at);
            central.Write(h);
            central.Write(name);
        }
        uint start = (uint)zip.Length;
        central.Position = 0;
        central.CopyTo(zip);
        h.Clear();
        BinaryPrimitives.WriteUInt32LittleEndian(h, 0x06054b50);
        BinaryPrimitives.WriteUInt16LittleEndian(h[8..], (ushort)files.Count);
        BinaryPrimitives.WriteUInt16LittleEndian(h[10..], (ushort)files.Count);
        BinaryPrimitives.WriteUInt32LittleEndian(h[12..], (uint)central.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(h[16..], start);
        zip.Write(h[..22]);
        return zip.ToArray();
    }
}
