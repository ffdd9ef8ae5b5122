using System.Text.Json.Nodes;
namespace Zensaren.Host;

/// Who is in the session: a name, a colour, a tag, a role and
/// the presence a client declares about itself.
public sealed class Participant(string id, string name, string color, string role)
{
    public string Id { get; } = id;
    public string Name { get; set; } = name;
    public string Color { get; } = color;
    public string Role { get; set; } = role;
    public string Token { get; init; } = "";
    public JsonObject Presence { get; set; } = new();

    /// <summary>
    /// The id "me" alone marks the host; presence is deep-cloned so the caller can edit the result
    /// without touching this participant's state.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["id"] = Id, ["name"] = Name, ["color"] = Color, ["role"] = Role,
        ["host"] = Id == "me", ["presence"] = Presence.DeepClone(),
    };
}
