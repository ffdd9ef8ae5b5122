using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>The project's materials: IfcMaterial elements by name, each with its colour.</summary>
public static class Materials
{
    public const string Class = "IfcMaterial";
    public const string DefaultColor = "#c9ced6";

    /// <summary>The material of that name (case aside), made with the colour when the project lacks it.</summary>
    public static Entity Ensure(IEdit edit, string name, string? color = null)
    {
        name = name.Trim();
        if (name.Length == 0) throw new CommandException("A material needs a name.");
        if (edit.Model.OfClass(Class).FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)) is { } found)
            return found;
        var e = new Entity(edit.NewId(), Class, name, new JsonObject { ["color"] = color ?? DefaultColor });
        edit.Add(e);
        return e;
    }

    /// <summary>The material of that name (case aside), or null.</summary>
    public static Entity? Find(IModelView m, string name) =>
        m.OfClass(Class).FirstOrDefault(x => string.Equals(x.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>A material's colour, or the default grey.</summary>
    public static string ColorOf(IModelView m, string? id) =>
        id is not null && m.Get(id) is { Class: Class } mat && mat.Str("color") is { Length: > 0 } c ? c : DefaultColor;
}
