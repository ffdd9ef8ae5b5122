/*
 * Gets extension bytes from an https address, a loopback http address or a fully qualified local
 * file, and posts small JSON licence requests; every path hands back at most a capped number of
 * bytes. Fetch sorts the input: anything not an absolute http or https URI is tried as a local
 * path and checked by its file length, while web addresses go to Download, which checks where
 * redirects ended, the status and the declared length before ReadCapped counts bytes as they
 * arrive. Post uses a second client that never follows redirects. Timeouts and unreachable hosts
 * become CommandException messages.
 */
using System.Text;
using Zensaren.Platform;

namespace Zensaren.Host;

/// Fetching a shared extension: one https address, or a file on this computer named whole. Read
/// whole and checked against a size cap before it is handed back.
public static class ExtensionFetch
{
    /// <summary>
    /// 64 × 1024 × 1024 = 67,108,864 bytes, which Size shows as "64 MB".
    /// </summary>
    public const long MaxBytes = 64L * 1024 * 1024;

    /// <summary>
    /// An unset variable and an empty one both give null.
    /// </summary>
    public static string? IndexFromEnvironment =>
        Environment.GetEnvironmentVariable("ZENSAREN_EXTENSIONS_INDEX") is { Length: > 0 } index ? index : null;

    /// `http` is accepted for loopback alone, which is what development serves.
    public static async Task<byte[]> Fetch(string url, long max = MaxBytes, CancellationToken ct = default)
    {
        KaviLocale.RefuseNetwork();
        // Null becomes empty, so the next line answers "Which address?" instead of Trim failing.
        url = (url ?? "").Trim();
        if (url.Length == 0) throw new CommandException("Which address?");
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http"))
        {
            var path = uri?.IsFile == true ? uri.LocalPath : Path.IsPathFullyQualified(url) ? url : null;
            if (path == null) throw new CommandException("Extensions are read from https addresses (or files on this computer).");
            if (!File.Exists(path)) throw new CommandException($"There is no such file: {path}.");
            // The length is checked before the file is read, so an oversized file is never loaded.
            if (new FileInfo(path).Length > max) throw new CommandException($"The file is bigger than an extension may be ({Size(max)}).");
            return await File.ReadAllBytesAsync(path, ct);
        }
        if (uri.Scheme == "http" && !uri.IsLoopback)
            throw new CommandException("Extensions are read from https addresses (or files on this computer).");
        // A cancellation while the caller's token is not cancelled is the client's 90-second
        // timeout; the caller's own cancellation passes through unchanged.
        try { return await Download(uri, max, ct); }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        { throw new CommandException($"{uri.Host} did not answer in time."); }
        catch (HttpRequestException ex) { throw new CommandException($"{uri.Host} could not be reached: {ex.Message}"); }
    }

    private static async Task<byte[]> Download(Uri uri, long max, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, uri);
        req.Headers.UserAgent.ParseAdd("Zensaren/" + Session.AppVersion);
        // Returning once headers arrive lets the declared length be checked before any body is
        // streamed.
        using var res = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        // After automatic redirects this holds the address that finally answered, so a chain
        // ending on plain http off loopback is refused before the body is read.
        var final = res.RequestMessage?.RequestUri;
        if (final != null && final.Scheme != "https" && !final.IsLoopback)
            throw new CommandException("The address led somewhere that is not https: nothing was read.");
        if (!res.IsSuccessStatusCode)
            throw new CommandException($"{uri.Host} answered {(int)res.StatusCode} for {uri.AbsolutePath}.");
        // Content-Length is only a declaration; a missing or understated length is caught by
        // ReadCapped.
        if (res.Content.Headers.ContentLength is { } size && size > max)
            throw new CommandException($"The file is bigger than an extension may be ({Size(max)}).");
        await using var stream = await res.Content.ReadAsStreamAsync(ct);
        return await ReadCapped(stream, max, ct);
    }

    private static async Task<byte[]> ReadCapped(Stream stream, long max, CancellationToken ct)
    {
        using var ms = new MemoryStream();
        var buffer = new byte[81920];
        int n;
        while ((n = await stream.ReadAsync(buffer, ct)) > 0)
        {
            // The check runs before writing: with max 100, 90 bytes held and a 20-byte chunk, 110
            // > 100 throws. A body of exactly max bytes is kept.
            if (ms.Length + n > max) throw new CommandException($"The file is bigger than an extension may be ({Size(max)}).");
            ms.Write(buffer, 0, n);
        }
        return ms.ToArray();
    }

    /// A licence is sent, nothing fetched: https and loopback alone, the request small, the reply
    /// capped as every other read here is.
    public static async Task<(int status, string? type, byte[] body)> Post(string url, string json, long max = MaxBytes, CancellationToken ct = default)
    {
        KaviLocale.RefuseNetwork();
        url = (url ?? "").Trim();
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.IsFile || uri.Scheme is not ("https" or "http")
            || uri.Scheme == "http" && !uri.IsLoopback)
            throw new CommandException("A licence key is sent to https addresses only.");
        // The limit counts UTF-8 bytes, not characters; null counts as 0 and is sent as "{}".
        if (Encoding.UTF8.GetByteCount(json ?? "") > 4096) throw new CommandException("The request is too large.");
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, uri)
            { Content = new StringContent(json ?? "{}", Encoding.UTF8, "application/json") };
            req.Headers.UserAgent.ParseAdd("Zensaren/" + Session.AppVersion);
            using var res = await PostHttp.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            if (res.Content.Headers.ContentLength is { } size && size > max)
                throw new CommandException($"The file is bigger than an extension may be ({Size(max)}).");
            await using var stream = await res.Content.ReadAsStreamAsync(ct);
            // The status is returned, not thrown on, so the caller decides what a refusal means.
            return ((int)res.StatusCode, res.Content.Headers.ContentType?.MediaType, await ReadCapped(stream, max, ct));
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        { throw new CommandException($"{uri.Host} did not answer in time."); }
        catch (HttpRequestException ex) { throw new CommandException($"{uri.Host} could not be reached: {ex.Message}"); }
    }

    /// <summary>
    /// Integer division truncates: 1,572,864 bytes shows "1 MB", and 512 bytes shows "0 KB".
    /// </summary>
    private static string Size(long bytes) => bytes < 1048576 ? $"{bytes / 1024} KB" : $"{bytes / 1024 / 1024} MB";

    // Downloads follow redirects; where they end up is checked afterwards.
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = true, MaxAutomaticRedirections = 8 })
    { Timeout = TimeSpan.FromSeconds(90) };
    // Never followed: a redirect is what moves a credential off https.
    private static readonly HttpClient PostHttp = new(new HttpClientHandler { AllowAutoRedirect = false })
    { Timeout = TimeSpan.FromSeconds(90) };
}
