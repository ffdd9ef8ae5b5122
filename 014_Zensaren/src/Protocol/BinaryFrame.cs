using System.Buffers.Binary;
using System.Text;
using System.Text.Json.Nodes;

namespace Zensaren.Protocol;

/// <summary>One binary message of the engine: a 4-byte little-endian length, a UTF-8 JSON header of
/// that length, then the binary payload that the header refers to (none for a plain reply).</summary>
public static class BinaryFrame
{
    /// <summary>A reply as a frame: <c>{"id", "result"}</c> or <c>{"id", "error"}</c>.</summary>
    public static byte[] Encode(Reply reply)
    {
        var header = new JsonObject { ["id"] = reply.Id?.DeepClone() };
        if (reply.Error is null) header["result"] = reply.Result?.DeepClone();
        else header["error"] = reply.Error;
        return Encode(header, []);
    }

    /// <summary>A header and its payload as one frame.</summary>
    public static byte[] Encode(JsonObject header, ReadOnlySpan<byte> payload)
    {
        byte[] json = Encoding.UTF8.GetBytes(header.ToJsonString());
        var frame = new byte[4 + json.Length + payload.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, json.Length);
        json.CopyTo(frame, 4);
        payload.CopyTo(frame.AsSpan(4 + json.Length));
        return frame;
    }
}
