/*
 * Builds the addresses that help links open and posts reports and message requests to the feedback
 * server. LinkUrl turns a key into an address, looking in Guides before the fixed keys, and Open
 * hands that address to the shell. Report and Messages both call KaviLocale.RefuseNetwork first,
 * then post JSON to FeedbackUrl through one shared HttpClient. Both turn network errors, timeouts,
 * failure statuses and unreadable answers into CommandException.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Platform;
using Zensaren.Protocol;

namespace Zensaren.Host;

/// <summary>Where people get help: the guides, the forum, the community, the
/// source, and the feedback server that takes reports and messages.</summary>
public static class Support
{
    public const string CommunityUrl = "https://www.skool.com/example-club/about";
    public const string SiteUrl = "https://product.example";
    public const string GuideUrl = "https://product.example/docs/";
    public const string SourceUrl = "https://github.com/example-org/zensaren";
    public const string ForumUrl = "https://forum.product.example";
    public const string ForumCategory = "zensaren";

    /// <summary>A new forum topic, its title and body filled in.</summary>
    public static string ForumTopic(string? title, string? body)
    {
        // A title or body that is blank after trimming is left out of the query; category is
        // always added last.
        var query = new List<string>();
        string clippedTitle = Clip(title, 200);
        if (clippedTitle.Length > 0)
            query.Add("title=" + Uri.EscapeDataString(clippedTitle));
        string clippedBody = Clip(body, 4000);
        if (clippedBody.Length > 0)
            query.Add("body=" + Uri.EscapeDataString(clippedBody));
        query.Add("category=" + ForumCategory);
        return ForumUrl + "/new-topic?" + string.Join('&', query);
    }

    public static string FeedbackUrl
    {
        get
        {
            // An empty ZENSAREN_FEEDBACK_URL counts as unset and falls back to the built-in address.
            string? configured = Environment.GetEnvironmentVariable("ZENSAREN_FEEDBACK_URL");
            return string.IsNullOrEmpty(configured) ? "https://feedback.example/api/feedback" : configured;
        }
    }

    public static async Task<JsonObject> Report(JsonObject p, string version)
    {
        // Runs before the body is built, so if it throws, nothing is sent.
        KaviLocale.RefuseNetwork();
        JsonObject body = SupportReport.Body(p, version, "desktop", $"{Environment.OSVersion} .NET {Environment.Version}");
        try
        {
            using HttpResponseMessage res = await Http.PostAsJsonAsync(FeedbackUrl, body);
            // The answer is read even on failure so that its "error" text can be shown. An empty
            // body becomes an empty object, and non-JSON throws JsonException, which is caught
            // below.
            JsonObject answer = await res.Content.ReadFromJsonAsync<JsonObject>().ConfigureAwait(false) ?? new JsonObject();
            if (!res.IsSuccessStatusCode)
                throw new CommandException((string?)answer["error"] ?? $"The report could not be sent ({(int)res.StatusCode}).");
            // Only the report number is passed on; when Json.Number gives no value, it is 0.
            return new JsonObject { ["number"] = Zensaren.Model.Json.Number(answer["number"]).GetValueOrDefault() };
        }
        catch (HttpRequestException exception)
        {
            throw new CommandException("The report could not be sent: " + exception.Message);
        }
        catch (TaskCanceledException)
        {
            // Also reached when Http's 30-second timeout expires.
            throw new CommandException("The report could not be sent: no answer from the server.");
        }
        catch (JsonException)
        {
            throw new CommandException("The report could not be sent: the server's answer was unreadable.");
        }
    }

    public static async Task<JsonObject> Messages(JsonObject p)
    {
        KaviLocale.RefuseNetwork();
        (string path, JsonObject body) = SupportMessages.Request(p);
        try
        {
            using HttpResponseMessage res = await Http.PostAsJsonAsync(FeedbackUrl.TrimEnd('/') + "/" + path, body);
            JsonObject answer = await res.Content.ReadFromJsonAsync<JsonObject>().ConfigureAwait(false) ?? new JsonObject();
            if (!res.IsSuccessStatusCode)
                throw new CommandException((string?)answer["error"] ?? $"The messages could not be reached ({(int)res.StatusCode}).");
            // Unlike Report, the server's whole answer is returned unchanged.
            return answer;
        }
        catch (HttpRequestException exception)
        {
            throw new CommandException("The messages could not be reached: " + exception.Message);
        }
        catch (TaskCanceledException)
        {
            throw new CommandException("The messages could not be reached: no answer from the server.");
        }
        catch (JsonException)
        {
            throw new CommandException("The messages could not be reached: the server's answer was unreadable.");
        }
    }

    /// <summary>The address a support link opens; an extension's page only at https.</summary>
    public static string LinkUrl(string? which, JsonObject? p = null)
    {
        // Guide keys are checked before the switch, so a guide key takes precedence over a case
        // with the same name.
        if (which is not null && Guides.TryGetValue(which, out string? guide))
            return guide;
        switch (which)
        {
            case "forum":
                return ForumUrl;
            case "forumTopic":
                return ForumTopic((string?)p?["title"], (string?)p?["body"]);
            case "community":
                return CommunityUrl;
            case "site":
                return SiteUrl;
            case "source":
                return SourceUrl;
            case "extensionPage":
                string? url = (string?)p?["url"];
                if (url is null || !Uri.TryCreate(url, UriKind.Absolute, out Uri? page) || page.Scheme != "https")
                    throw new CommandException("An extension's page is opened only at an https address.");
                return page.AbsoluteUri;
            default:
                // A null or unknown key ends up here.
                throw new CommandException("Nothing to open.");
        }
    }

    /// <summary>
    /// Errors from LinkUrl are thrown before any process starts; UseShellExecute lets the system's
    /// default handler open the address.
    /// </summary>
    public static void Open(string? which, JsonObject? p = null)
        => Process.Start(new ProcessStartInfo(LinkUrl(which, p)) { UseShellExecute = true });

    /// <summary>
    /// Must stay declared above Guides, because static initializers run in text order. Each code
    /// becomes a key and a folder: "de" gives guideDe, mapped to GuideUrl + "de/".
    /// </summary>
    public static readonly string[] GuideLanguages = ["ro", "es", "de", "fr", "da", "it", "pl", "pt"];

    /// <summary>The guide, and one per translation (<c>guideRo</c>, <c>guideEs</c>, ...).</summary>
    public static readonly IReadOnlyDictionary<string, string> Guides = new[] { KeyValuePair.Create("guide", GuideUrl) }
        .Concat(GuideLanguages.Select(language => KeyValuePair.Create(
            $"guide{char.ToUpperInvariant(language[0])}{language[1..]}", GuideUrl + language + "/")))
        .ToDictionary();

    /// <summary>
    /// One client for every request, so the 30-second timeout covers Report and Messages alike.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    internal static string Clip(string? text, int length)
    {
        // Null counts as empty; for example Clip("  abc ", 2) gives "ab".
        string trimmed = (text ?? "").Trim();
        return trimmed.Length <= length ? trimmed : trimmed[..length];
    }
}
