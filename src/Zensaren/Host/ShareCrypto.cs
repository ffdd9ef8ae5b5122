using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Zensaren.Host;

/// <summary>Seals and opens the frames of a shared session: AES-GCM with a nonce
/// made of the sender's direction and a running counter, so a frame is accepted
/// once, in order, and only from the other side.</summary>
public sealed class ShareCrypto
{
    /// <summary>
    /// The nonce is the 4-byte big-endian direction followed by the 8-byte big-endian counter, 12
    /// bytes in all as AES-GCM expects.
    /// </summary>
    const int NonceSize = 12;
    const int TagSize = 16;

    readonly AesGcm _aes;
    /// <summary>
    /// The host sends with direction 1 and accepts 0, the guest the reverse, so a frame echoed back
    /// to its sender fails the direction check in Open.
    /// </summary>
    readonly uint _out;
    readonly uint _in;
    ulong _sent;
    /// <summary>
    /// The highest counter accepted so far. A frame must carry a larger one, so it is taken once
    /// and only in increasing order, though gaps are allowed.
    /// </summary>
    ulong _received;

    /// <summary>The key derived with HKDF-SHA256 from the shared secret, salted with
    /// the room name followed by the salt.</summary>
    public static ShareCrypto Legacy(byte[] secret, string room, byte[] salt, bool host)
    {
        byte[] roomBytes = Encoding.UTF8.GetBytes(room);
        // For room "ab" and a 16-byte salt, the HKDF salt is 18 bytes: the UTF-8 room bytes, then
        // the salt bytes.
        byte[] hkdfSalt = new byte[roomBytes.Length + salt.Length];
        roomBytes.CopyTo(hkdfSalt, 0);
        salt.CopyTo(hkdfSalt, roomBytes.Length);
        return new ShareCrypto(HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, hkdfSalt, Encoding.UTF8.GetBytes("zensaren-share-v1")), host);
    }

    readonly object _lock = new();

    ShareCrypto(byte[] key, bool host)
    {
        _aes = new AesGcm(key, TagSize);
        if (!host)
        {
            _out = 0u;
            _in = 1u;
            return;
        }
        _out = 1u;
        _in = 0u;
    }

    /// <summary>Nonce, then the kind byte and body encrypted, then the tag.</summary>
    public byte[] Seal(byte kind, byte[] body)
    {
        // For a 10-byte body the frame is 12 + 1 + 10 + 16 = 39 bytes.
        byte[] frame = new byte[NonceSize + 1 + body.Length + TagSize];
        Span<byte> nonce = frame.AsSpan(0, NonceSize);
        lock (_lock)
        {
            BinaryPrimitives.WriteUInt32BigEndian(nonce, _out);
            // Pre-increment makes the first frame carry counter 1, which Open accepts since
            // _received starts at 0. The lock keeps two senders from reusing a nonce.
            BinaryPrimitives.WriteUInt64BigEndian(nonce[4..], ++_sent);
            byte[] plain = new byte[1 + body.Length];
            plain[0] = kind;
            body.CopyTo(plain, 1);
            _aes.Encrypt(nonce, plain, frame.AsSpan(NonceSize, plain.Length), frame.AsSpan(NonceSize + plain.Length, TagSize));
        }
        return frame;
    }

    /// <summary>The kind byte and body, or null for a frame that is short, from the
    /// wrong side, replayed or forged.</summary>
    public byte[]? Open(ReadOnlySpan<byte> frame)
    {
        // The shortest valid frame is 29 bytes, a nonce, a kind byte and a tag with an empty body.
        if (frame.Length < NonceSize + 1 + TagSize) return null;
        ReadOnlySpan<byte> nonce = frame[..NonceSize];
        if (BinaryPrimitives.ReadUInt32BigEndian(nonce) != _in) return null;
        ulong counter = BinaryPrimitives.ReadUInt64BigEndian(nonce[4..]);
        lock (_lock)
        {
            // This check and the update below share the lock, so two threads cannot both accept
            // the same counter.
            if (counter <= _received) return null;
            byte[] plain = new byte[frame.Length - NonceSize - TagSize];
            try
            {
                _aes.Decrypt(nonce, frame.Slice(NonceSize, frame.Length - TagSize - NonceSize), frame[^TagSize..], plain);
            }
            catch (CryptographicException)
            {
                return null;
            }
            // The counter advances only after the tag verifies, so a forged frame cannot push it
            // forward and block real ones.
            _received = counter;
            return plain;
        }
    }
}
