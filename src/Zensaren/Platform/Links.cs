using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// The files linked into the project (a point cloud is one kind): each a ZensarenLink element whose
/// attributes say its kind, the file's name and, when it is on this machine, its path.
/// </summary>
public static class Links
{
    public const string Class = "ZensarenLink";

    public static IEnumerable<Entity> All(IModelView m) => m.OfClass(Class);

    /// <summary>A new link of that kind, added to the model.</summary>
    public static Entity Create(ICommandContext ctx, string kind, string file, string? path)
    {
        var attrs = new JsonObject { ["kind"] = kind, ["file"] = file };
        if (path is not null) attrs["path"] = path;
        var link = new Entity(ctx.NewId(), Class, Path.GetFileNameWithoutExtension(file), attrs);
        ctx.Add(link);
        return link;
    }

    /// <summary>The link of that id, or the command is refused.</summary>
    public static Entity Require(IModelView m, string? id) =>
        m.Get(id ?? "") is { Class: Class } link ? link : throw new CommandException($"There is no link {id}.");

    /// <summary>A link is shown unless it was hidden.</summary>
    public static bool Visible(Entity link) => link.Attrs["visible"] is not JsonValue v || !v.TryGetValue(out bool b) || b;

    public static bool IsHalftone(Entity link) => link.Bool("halftone");
}
