namespace Zensaren.Host;

/// <summary>Web origins in their one canonical spelling: scheme, host and a
/// non-default port, nothing else.</summary>
public static class WebOrigins
{
    public static string? Normalize(string? origin)
    {
        if (string.IsNullOrEmpty(origin) || origin.Length > 512) return null;
        // Canonical rejects this scheme, so the entry is let through by exact match.
        if (origin == Tauri[0]) return origin;
        string? canonical = Canonical(origin);
        if (canonical is null) return null;
        if (!string.Equals(origin, canonical, StringComparison.Ordinal)) return null;
        return canonical;
    }

    /// <summary>An origin as a person types it: surrounding blanks and a trailing
    /// slash are forgiven, and so is case.</summary>
    public static string? NormalizeTyped(string? origin)
    {
        string? trimmed = origin?.Trim().TrimEnd('/');
        if (string.IsNullOrEmpty(trimmed) || trimmed.Length > 512) return null;
        string? canonical = Canonical(trimmed);
        if (canonical is null) return null;
        if (!string.Equals(trimmed, canonical, StringComparison.OrdinalIgnoreCase)) return null;
        return canonical;
    }

    static string? Canonical(string origin)
    {
        if (!Uri.TryCreate(origin, UriKind.Absolute, out Uri? uri)) return null;
        if (uri.Scheme is not ("http" or "https")) return null;
        // Uri turns an empty path into "/", so only a bare root passes.
        if (uri.UserInfo.Length > 0 || uri.AbsolutePath != "/" || uri.Query.Length > 0 || uri.Fragment.Length > 0) return null;
        // IPv6 keeps its brackets through Host; other hosts use IdnHost, the ASCII form.
        string host = uri.HostNameType == UriHostNameType.IPv6 ? uri.Host : uri.IdnHost;
        if (host.Length == 0) return null;
        return uri.IsDefaultPort ? uri.Scheme + "://" + host : $"{uri.Scheme}://{host}:{uri.Port}";
    }

    /// <summary>The desktop shell's own origins and plain-http loopback.</summary>
    public static bool Own(string? origin)
    {
        string? normalized = Normalize(origin);
        if (normalized is null) return false;
        if (Tauri.Contains(normalized)) return true;
        var uri = new Uri(normalized);
        // Any port counts, but https loopback is not treated as own.
        if (uri.Scheme == "http")
            return LoopbackHosts.Contains(uri.HostNameType == UriHostNameType.IPv6 ? uri.Host : uri.IdnHost);
        return false;
    }

    /// <summary>
    /// Expects a normalized origin; a non-canonical https string gets through Own.
    /// </summary>
    public static bool Pairable(string origin)
        => origin.StartsWith("https://", StringComparison.Ordinal) && !Own(origin);

    public static string HostOf(string origin)
        => Uri.TryCreate(origin, UriKind.Absolute, out Uri? uri) ? uri.Host : origin;

    /// <summary>
    /// Order matters: Normalize exempts only index 0.
    /// </summary>
    static readonly string[] Tauri = ["tauri://localhost", "http://tauri.localhost", "https://tauri.localhost"];
    static readonly string[] LoopbackHosts = ["localhost", "127.0.0.1", "[::1]"];
}
