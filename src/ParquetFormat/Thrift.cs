namespace ParquetFormat;

/// <summary>The small Thrift compact-protocol reader and writer.</summary>
public static class Thrift
{
    /// <summary>
    /// Type codes are the compact protocol's low nibble of a field or list header; 1 and 2 carry a
    /// boolean field's value in the type itself.
    /// </summary>
    public const byte TStop = 0, TTrue = 1, TFalse = 2, TByte = 3, TI16 = 4;
    public const byte TI32 = 5, TI64 = 6, TDouble = 7, TBinary = 8;
    public const byte TList = 9, TSet = 10, TMap = 11, TStruct = 12;

    /// <summary>A decoded struct: field id to value.</summary>
    public sealed class Fields : Dictionary<short, object>
    {
        /// <summary>An integer field, or <paramref name="or"/> when absent.</summary>
        public long Long(short id, long or = 0) =>
            TryGetValue(id, out var v) && v is long value ? value : or;
        /// <summary>
        /// The long is truncated, so a stored value beyond int range wraps instead of failing.
        /// </summary>
        public int Int(short id, int or = 0) => (int)Long(id, or);

        /// <summary>A boolean field.</summary>
        public bool Bool(short id, bool or = false) =>
            TryGetValue(id, out var v) && v is bool value ? value : or;

        /// <summary>A string field, or null when absent.</summary>
        public string? Text(short id) =>
            TryGetValue(id, out var v) && v is byte[] bytes
                ? System.Text.Encoding.UTF8.GetString(bytes) : null;

        /// <summary>A nested struct, or null when absent.</summary>
        public Fields? Sub(short id) =>
            TryGetValue(id, out var v) ? v as Fields : null;

        /// <summary>A list field, or an empty one when absent.</summary>
        public List<object> Items(short id) =>
            TryGetValue(id, out var v) && v is List<object> list ? list : [];
    }

    /// <summary>The reader over a byte array, positioned as given.</summary>
    public sealed class Reader(byte[] data, int position)
    {
        /// <summary>
        /// Starts where the caller says, so a struct can be read from the middle of a file; after
        /// ReadStruct it sits just past the stop byte.
        /// </summary>
        public int Position { get; private set; } = position;

        private byte Next()
        {
            if (Position >= data.Length)
                throw new System.IO.InvalidDataException("The Thrift structure ends early.");
            return data[Position++];
        }

        private ulong Varint()
        {
            ulong value = 0;
            // Ten groups of seven bits cover 64; an eleventh continuation byte is rejected instead
            // of shifting past the width.
            for (int shift = 0; shift < 64; shift += 7)
            {
                var b = Next();
                value |= (ulong)(b & 0x7f) << shift;
                if ((b & 0x80) == 0) return value;
            }
            throw new System.IO.InvalidDataException("A Thrift varint is too long.");
        }

        private long Zigzag()
        {
            var v = Varint();
            // Zigzag maps 0,1,2,3,4 back to 0,-1,1,-2,2; for example 3 becomes 1 xor -1, which is
            // -2.
            return (long)(v >> 1) ^ -(long)(v & 1);
        }

        /// <summary>A struct until its stop; the position is left after it.</summary>
        public Fields ReadStruct(int depth = 0)
        {
            // The depth cap bounds recursion, so nested structs, lists or maps in corrupt data
            // cannot overflow the stack.
            if (depth > 32) throw new System.IO.InvalidDataException(
                "The Thrift structure nests too deeply.");
            var fields = new Fields();
            // Field ids are deltas from the previous id in this struct, so each struct starts from
            // zero.
            short last = 0;
            while (true)
            {
                var head = Next();
                if (head == TStop) return fields;
                var type = (byte)(head & 0x0f);
                var delta = head >> 4;
                // A zero high nibble means the id follows as a zigzag varint; head 0x15 is field
                // last+1 of type i32.
                var id = delta != 0 ? (short)(last + delta) : (short)Zigzag();
                last = id;
                // A repeated id overwrites the earlier value, so the last one wins.
                fields[id] = Value(type, depth);
            }
        }

        private object? Value(byte type, int depth)
        {
            switch (type)
            {
                case TTrue: return true;
                case TFalse: return false;
                case TByte: return (long)(sbyte)Next();
                // All three integer widths decode to long, which is why Fields.Long tests only for
                // long.
                case TI16: case TI32: case TI64: return Zigzag();
                case TDouble:
                    // A double is stored little-endian, unlike the rest.
                    if (Position + 8 > data.Length)
                        throw new System.IO.InvalidDataException(
                            "The Thrift structure ends early.");
                    // BitConverter follows the machine's byte order, so this matches the stored
                    // little-endian layout only on little-endian hosts.
                    var d = System.BitConverter.ToDouble(data, Position);
                    Position += 8;
                    return d;
                case TBinary:
                {
                    // A length of 2^31 or more casts to a negative int, which the next check
                    // rejects.
                    var count = (int)Varint();
                    if (count < 0 || Position + count > data.Length)
                        throw new System.IO.InvalidDataException(
                            "A Thrift binary runs past the end.");
                    var b = data.AsSpan(Position, count).ToArray();
                    Position += count;
                    return b;
                }
                case TList: case TSet:
                {
                    var head = Next();
                    // A count of 0 to 14 fits in the high nibble; 15 means the real count follows
                    // as a varint.
                    var count = head >> 4;
                    var element = (byte)(head & 0x0f);
                    if (count == 15) count = (int)Varint();
                    // Every element takes at least one byte, so a count
                    // beyond the data's length is a corrupt length, not a big list;
                    // reserving for it would grow without bound.
                    if (count < 0 || count > data.Length)
                        throw new System.IO.InvalidDataException(
                            "A Thrift list is too long.");
                    var list = new List<object>(count);
                    for (int i = 0; i < count; i++)
                        // A boolean inside a list takes a byte of its own.
                        list.Add(element is TTrue or TFalse
                            ? Next() == TTrue
                            : Value(element, depth + 1));
                    return list;
                }
                case TMap:
                {
                    var count = (int)Varint();
                    // An empty map has no kinds byte, so it must return before reading one.
                    if (count == 0) return new List<object>();
                    // Every entry holds a key and a value of at least a byte
                    // each, so a count beyond half the data's length is corrupt.
                    if (count < 0 || count > data.Length / 2)
                        throw new System.IO.InvalidDataException(
                            "A Thrift map is too long.");
                    var kinds = Next();
                    // Keys and values are flattened alternately, so entry i is at 2i and 2i+1.
                    var list = new List<object>(count * 2);
                    for (int i = 0; i < count; i++)
                    {
                        list.Add(Value((byte)(kinds >> 4), depth + 1));
                        list.Add(Value((byte)(kinds & 0x0f), depth + 1));
                    }
                    return list;
                }
                case TStruct:
                    return ReadStruct(depth + 1);
                default:
                    throw new System.IO.InvalidDataException(
                        $"An unknown Thrift type {type}.");
            }
        }
    }

    /// <summary>Writes a compact structure; the caller decides the types read back.</summary>
    public sealed class Writer
    {
        private readonly MemoryStream o = new();
        private readonly Stack<short> lasts = new();
        private short last;

        public byte[] ToArray() => o.ToArray();

        private void Varint(ulong v)
        {
            while (v >= 0x80)
            {
                // Emits the low seven bits with the continuation bit set, least significant group
                // first; 300 is written as 0xAC 0x02.
                o.WriteByte((byte)(v | 0x80));
                v >>= 7;
            }
            o.WriteByte((byte)v);
        }

        /// <summary>
        /// The arithmetic shift spreads the sign, so -1 becomes 1 and 1 becomes 2, keeping small
        /// magnitudes short.
        /// </summary>
        private void Zigzag(long v) => Varint((ulong)((v << 1) ^ (v >> 63)));

        private void Head(short id, byte type)
        {
            var delta = id - last;
            // A delta of 1 to 15 fits in the header's high nibble; a decreasing id, a repeat or a
            // larger jump writes the full id instead.
            if (delta is > 0 and <= 15) o.WriteByte((byte)((delta << 4) | type));
            else
            {
                o.WriteByte(type);
                Zigzag(id);
            }
            last = id;
        }

        public Writer Int(short id, long v) { Head(id, TI32); Zigzag(v); return this; }
        public Writer Long(short id, long v) { Head(id, TI64); Zigzag(v); return this; }
        public Writer SByte(short id, sbyte v) { Head(id, TByte); o.WriteByte((byte)v); return this; }
        /// <summary>
        /// A boolean field has no body; its value is the header's type code.
        /// </summary>
        public Writer Bool(short id, bool v) { Head(id, v ? TTrue : TFalse); return this; }
        public Writer Text(short id, string v)
        {
            Head(id, TBinary);
            var bytes = System.Text.Encoding.UTF8.GetBytes(v);
            Varint((ulong)bytes.Length);
            o.Write(bytes);
            return this;
        }

        /// <summary>A nested structure read until its stop.</summary>
        public Writer Begin(short id)
        {
            Head(id, TStruct);
            // The outer struct's last id is saved so that fields after End keep their deltas
            // right.
            lasts.Push(last);
            last = 0;
            return this;
        }

        public Writer End()
        {
            o.WriteByte(TStop);
            // Every Begin and BeginElement needs exactly one End, or the stack pops the wrong
            // level or throws when empty.
            last = lasts.Pop();
            return this;
        }

        /// <summary>A list of a known element type, struct elements read to
        /// their own stops.</summary>
        public Writer BeginList(short id, byte element, int count)
        {
            Head(id, TList);
            // The count must match the number of elements written afterward; a reader cannot tell
            // them apart otherwise.
            if (count < 15) o.WriteByte((byte)((count << 4) | element));
            else
            {
                o.WriteByte((byte)(0xf0 | element));
                Varint((ulong)count);
            }
            return this;
        }

        /// <summary>
        /// Struct list elements carry no header, so only the delta state is reset; close each one
        /// with End.
        /// </summary>
        public Writer BeginElement()
        {
            lasts.Push(last);
            last = 0;
            return this;
        }

        /// <summary>
        /// Valid only in a list declared with an integer element type, since no header is written.
        /// </summary>
        public Writer ListInt(long v) { Zigzag(v); return this; }
        public Writer ListText(string v)
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(v);
            Varint((ulong)bytes.Length);
            o.Write(bytes);
            return this;
        }

        /// <summary>
        /// Writes the outermost stop byte; without it a reader runs on into whatever follows.
        /// </summary>
        public Writer Finish() { o.WriteByte(TStop); return this; }
    }
}
