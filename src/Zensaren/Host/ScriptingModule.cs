/*
 * Registers a script element class with one text field, code, and the addScript command, which
 * checks the watch list it is given and adds the script as a new entity.
 */
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Host;

/// <summary>Scripting in the model: scripts kept as elements (ZensarenScript), each with its code
/// and what it watches, run again by the engine when what it watches changes.</summary>
public sealed class ScriptingModule : IZensarenModule
{
    public string Id => "scripting";
    public string Name => "Scripting";

    public void Register(IModuleRegistry r)
    {
        r.Class(new ClassDescriptor(LiveLinks.ScriptClass, "Script", [new FieldDescriptor("code", "Code", "text")], "#5c7cfa", "resource"));
        r.Command("addScript", "Script", (ctx, a) =>
        {
            string code = (string?)a["code"] ?? throw new CommandException("The script's code is missing.");
            var watch = a[LiveLinks.WatchKey] as JsonObject ?? [];
            // Null entries are dropped from the watched ids, and the measures below are filtered
            // the same way.
            var ids = (watch["ids"] as JsonArray ?? []).Select(x => (string?)x).OfType<string>().ToList();
            // Every watched id must exist when the script is added, and the first missing one is
            // named in the error; measure names are stored unchecked.
            if (ids.FirstOrDefault(id => ctx.Model.Get(id) is null) is { } gone) throw new CommandException($"There is no {gone} to watch.");
            var measures = (watch["measures"] as JsonArray ?? []).Select(x => (string?)x).OfType<string>().ToList();
            // The trimmed name is used when it is not blank; otherwise the script is named
            // script.py.
            var e = new Entity(ctx.NewId(), LiveLinks.ScriptClass, ((string?)a["name"])?.Trim() is { Length: > 0 } n ? n : "script.py",
                new JsonObject
                {
                    ["code"] = code,
                    [LiveLinks.WatchKey] = new JsonObject
                    {
                        ["ids"] = new JsonArray([.. ids.Select(x => (JsonNode?)x)]),
                        ["measures"] = new JsonArray([.. measures.Select(x => (JsonNode?)x)]),
                    },
                });
            ctx.Add(e);
            // The reply carries the new entity's id and the hash of the stored code.
            return new JsonObject { ["id"] = e.Id, ["sha256"] = ScriptHost.HashOf(code) };
        });
    }
}
