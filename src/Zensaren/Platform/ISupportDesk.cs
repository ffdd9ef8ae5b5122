using System.Text.Json.Nodes;

namespace Zensaren.Platform;

/// <summary>Where help is asked for: reports and messages to the feedback server, links opened in the browser.</summary>
public interface ISupportDesk
{
    JsonObject Report(JsonObject p);
    JsonObject Messages(JsonObject p);
    void Open(string link, JsonObject p);
}
