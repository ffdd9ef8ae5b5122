/*
 * Serializes FlatBuffers data into a byte array that fills from its end toward its start, so every
 * position is an Offset(), a distance from the end, which stays valid when Grow doubles the array.
 * Callers write leaves first (strings and vectors), then open a table with StartObject, add fields
 * by slot and close it with EndObject. EndObject returns the table's offset, which later tables or
 * vectors can point at. Finish puts the root offset in front and returns only the used bytes.
 */
using System.Buffers.Binary;
using System.Text;

namespace Zensaren.Mesh.Fragments;

/// <summary>
/// A minimal FlatBuffers builder. FlatBuffers builds downward from the end of
/// the buffer, because every table points back at objects written before it;
/// that is why elements are added field by field and the offset is known only
/// when the table ends. Identical vtables are shared, as the format keeps the
/// size of every table so equal layouts really are equal bytes.
/// </summary>
public sealed class FlatBuilder
{
    /// <summary>
    /// Bytes from _space to the end are written; everything below _space is free room.
    /// </summary>
    private byte[] _buf;
    private int _space;

    /// <summary>
    /// _vtable holds the Offset() recorded for each slot of the open table (0 for an absent field),
    /// _vtableInUse its field count and _objectStart its Offset() at StartObject.
    /// </summary>
    private int _vtableInUse;
    private int _objectStart;
    private bool _nested;
    /// <summary>
    /// _minAlign is the largest alignment Prep has seen; Finish aligns the whole buffer to it.
    /// </summary>
    private int _minAlign = 1;
    private int[] _vtable = [];
    /// <summary>
    /// _strings remembers the first copy of each shared string; _vtables keeps the Offset() of
    /// every vtable written, for reuse by EndObject.
    /// </summary>
    private readonly Dictionary<string, int> _strings = new(StringComparer.Ordinal);
    private readonly List<int> _vtables = [];

    public FlatBuilder(int initial = 64 * 1024)
    {
        // Grow doubles the length, so a zero-length buffer could never grow; the floor of 16 rules
        // that out.
        _buf = new byte[Math.Max(initial, 16)];
        _space = _buf.Length;
    }

    /// <summary>Offset of the buffer's end, which is where objects are read back from.</summary>
    public int Offset() => _buf.Length - _space;

    public void Pad(int n)
    {
        for (int i = 0; i < n; i++) _buf[--_space] = 0;
    }

    /// <summary>Align for an object of <paramref name="size"/> bytes with room for <paramref name="additional"/> more.</summary>
    public void Prep(int size, int additional)
    {
        if (size > _minAlign) _minAlign = size;

        // This parses as (-(used + additional)) & (size - 1), the padding that makes used +
        // additional a multiple of size, a power of two. Example: 10 bytes used, additional 0,
        // size 4 gives -10 & 3 = 2, so two zero bytes bring it to 12 and the next 4-byte value
        // lands aligned.
        int alignSize = ~(_buf.Length - _space + additional) + 1 & (size - 1);
        while (_space < alignSize + size + additional) Grow();
        Pad(alignSize);
    }

    private void Grow()
    {
        // The old contents go into the upper half of the doubled array, so every Offset() taken so
        // far still names the same bytes.
        byte[] old = _buf;
        var grown = new byte[old.Length * 2];
        Buffer.BlockCopy(old, 0, grown, grown.Length - old.Length, old.Length);
        _space += grown.Length - old.Length;
        _buf = grown;
    }

    /// <summary>
    /// Put methods write little-endian at _space minus their size with no alignment or growth, so
    /// room must already be reserved by Prep or StartVector.
    /// </summary>
    public void PutByte(byte v) => _buf[--_space] = v;
    public void PutSbyte(sbyte v) => _buf[--_space] = (byte)v;
    public void PutUshort(ushort v) { _space -= 2; BinaryPrimitives.WriteUInt16LittleEndian(_buf.AsSpan(_space), v); }
    public void PutInt(int v) { _space -= 4; BinaryPrimitives.WriteInt32LittleEndian(_buf.AsSpan(_space), v); }
    public void PutUint(uint v) { _space -= 4; BinaryPrimitives.WriteUInt32LittleEndian(_buf.AsSpan(_space), v); }
    public void PutFloat(float v) { _space -= 4; BinaryPrimitives.WriteSingleLittleEndian(_buf.AsSpan(_space), v); }
    public void PutDouble(double v) { _space -= 8; BinaryPrimitives.WriteDoubleLittleEndian(_buf.AsSpan(_space), v); }

    public void PrependSbyte(sbyte v) { Prep(1, 0); PutSbyte(v); }
    public void PrependUshort(ushort v) { Prep(2, 0); PutUshort(v); }
    public void PrependInt(int v) { Prep(4, 0); PutInt(v); }
    public void PrependUint(uint v) { Prep(4, 0); PutUint(v); }

    /// <summary>An offset the way the format wants it: relative to where it is stored.</summary>
    public void PrependUOffset(int off)
    {
        Prep(sizeof(int), 0);
        if (off > Offset()) throw new InvalidOperationException("FlatBuffers: an offset must point at something already written.");
        // The stored value is the distance from this int forward to the target. Example: Offset()
        // 20 after Prep and off 8 stores 16; the int ends 24 from the end, and 24 - 16 = 8.
        PutInt(Offset() - off + sizeof(int));
    }

    public void StartVector(int elemSize, int count, int alignment)
    {
        // The first Prep aligns the 4-byte length EndVector writes after the elements, the second
        // aligns the elements; both reserve elemSize * count bytes.
        Prep(sizeof(int), elemSize * count);
        Prep(alignment, elemSize * count);
        _nested = true;
    }

    public int EndVector(int count)
    {
        _nested = false;
        PutInt(count);
        return Offset();
    }

    public int CreateString(string s)
    {
        // One extra byte is reserved for the zero terminator, written first so it follows the
        // text; the stored length leaves it out, and an empty string is length 0 plus that one
        // byte.
        byte[] bytes = Encoding.UTF8.GetBytes(s);
        StartVector(1, bytes.Length + 1, 1);
        PutByte(0);
        _space -= bytes.Length;
        Buffer.BlockCopy(bytes, 0, _buf, _space, bytes.Length);
        return EndVector(bytes.Length);
    }

    public int CreateStringVector(IReadOnlyList<string> values, bool shared = false)
    {
        var offsets = new int[values.Count];
        // Strings are written before the vector, because PrependUOffset accepts only targets
        // already in the buffer.
        for (int i = 0; i < values.Count; i++)
            offsets[i] = shared ? CreateSharedString(values[i]) : CreateString(values[i]);
        return CreateOffsetVector(offsets);
    }

    public int CreateSharedString(string s) =>
        _strings.TryGetValue(s, out int off) ? off : _strings[s] = CreateString(s);

    /// <summary>A vector of table offsets, for child instances and the like.</summary>
    public int CreateOffsetVector(IReadOnlyList<int> offs)
    {
        StartVector(sizeof(int), offs.Count, sizeof(int));
        for (int i = offs.Count - 1; i >= 0; i--) PrependUOffset(offs[i]);
        return EndVector(offs.Count);
    }

    public int CreateUintVector(IReadOnlyList<uint> values)
    {
        StartVector(4, values.Count, 4);
        for (int i = values.Count - 1; i >= 0; i--) PutUint(values[i]);
        return EndVector(values.Count);
    }

    public int CreateIntVector(IReadOnlyList<int> values)
    {
        StartVector(4, values.Count, 4);
        for (int i = values.Count - 1; i >= 0; i--) PutInt(values[i]);
        return EndVector(values.Count);
    }

    public int CreateUshortVector(IReadOnlyList<ushort> values)
    {
        StartVector(2, values.Count, 2);
        for (int i = values.Count - 1; i >= 0; i--) PutUshort(values[i]);
        return EndVector(values.Count);
    }

    public void StartObject(int fields)
    {
        if (_vtable.Length < fields) _vtable = new int[fields];
        Array.Clear(_vtable, 0, fields);
        _vtableInUse = fields;
        _objectStart = Offset();
        _nested = true;
    }

    /// <summary>Record that a scalar has just been written and should later be a field.</summary>
    private void Slot(int slot) => _vtable[slot] = Offset();

    public void AddOffset(int slot, int off)
    {
        // 0 means absent: a written object always has a positive Offset(), so its vtable entry
        // simply stays 0.
        if (off == 0) return;
        PrependUOffset(off);
        Slot(slot);
    }

    public void AddUint(int slot, uint v, uint def = 0, bool force = false)
    {
        if (v == def && !force) return;
        PrependUint(v);
        Slot(slot);
    }

    public void AddSbyte(int slot, sbyte v, sbyte def = 0)
    {
        if (v == def) return;
        PrependSbyte(v);
        Slot(slot);
    }

    public void AddUshort(int slot, ushort v, ushort def = 0)
    {
        if (v == def) return;
        PrependUshort(v);
        Slot(slot);
    }

    public void AddStruct(int slot, int off)
    {
        // Writes nothing itself; it records the current Offset() as the field, so the struct's
        // bytes must be the last thing written before this call.
        if (off == 0) return;
        Slot(slot);
    }

    public int EndObject()
    {
        PrependInt(0);
        int objOffset = Offset();

        // Entries go last slot first, so slot 0 follows the two header ushorts. Each is objOffset
        // minus the field's recorded Offset(): a table at 40 with a field at 32 stores 8.
        for (int i = _vtableInUse - 1; i >= 0; i--)
            PrependUshort((ushort)(_vtable[i] != 0 ? objOffset - _vtable[i] : 0));
        PrependUshort((ushort)(objOffset - _objectStart));
        PrependUshort((ushort)((_vtableInUse + 2) * 2));

        var here = _buf.AsSpan(_space, (_vtableInUse + 2) * 2);
        int existing = -1;
        foreach (int v in _vtables)
        {
            int p = _buf.Length - v;
            if (BinaryPrimitives.ReadUInt16LittleEndian(_buf.AsSpan(p)) == here.Length &&
                _buf.AsSpan(p, here.Length).SequenceEqual(here))
            { existing = v; break; }
        }
        // On a match the new vtable is dropped by moving _space back to the table start.
        if (existing >= 0) _space = _buf.Length - objOffset;
        else _vtables.Add(existing = Offset());

        // Equals the table's array position minus the vtable's: positive for a vtable just written
        // in front of the table, negative for one reused from earlier.
        BinaryPrimitives.WriteInt32LittleEndian(
            _buf.AsSpan(_buf.Length - objOffset), existing - objOffset);
        _nested = false;
        return objOffset;
    }

    public byte[] Finish(int root)
    {
        if (_nested) throw new InvalidOperationException("FlatBuffers: a table or vector is still open.");
        // Aligns so that, with the 4-byte root offset in front, the buffer starts on a multiple of
        // _minAlign.
        Prep(_minAlign, 4);
        PrependUOffset(root);
        var result = new byte[_buf.Length - _space];
        Buffer.BlockCopy(_buf, _space, result, 0, result.Length);
        return result;
    }
}
