using System.Security.Cryptography;
using System.Text;

namespace Zensaren.Platform;

/// <summary>The hashes the engine names things by.</summary>
public static class Hashes
{
    /// <summary>A script's SHA-256 over its UTF-8 code, in lower-case hex: what trust is kept by.</summary>
    public static string Script(string code) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(code)));
}
