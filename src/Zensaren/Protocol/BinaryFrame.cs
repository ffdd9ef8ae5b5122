using System.Buffers.Binary;
using System.Text;
using System.Text.Json.Nodes;

namespace Zensaren.Protocol;

/// <summary>One binary message of the engine: a 4-byte little-endian length, a UTF-8 JSON header of
/// that length, then the binary payload that the header refers to (none for a plain reply).</summary>
public static class BinaryFrame
{
    /// <summary>A reply as a frame: <c>{"id", "result"}</c> or <c>{"id", "error"}</c>. A file that the result
    /// carries (bytes under "payload") follows the header as its payload, and the result gives its length.</summary>
    public static byte[] Encode(Reply reply)
    {
        var header = new JsonObject { ["id"] = reply.Id?.DeepClone() };
        byte[] payload = [];
        if (reply.Error is not null) header["error"] = reply.Error;
        else if (reply.Result is JsonObject r && r["payload"] is JsonValue v && v.TryGetValue(out byte[]? file))
        {
            header["result"] = new JsonObject([.. r.Where(x => x.Key != "payload").Select(x => KeyValuePair.Create(x.Key, x.Value?.DeepClone())), new("payload", file.Length)]);
            payload = file;
        }
        else header["result"] = reply.Result?.DeepClone();
        return Encode(header, payload);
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
