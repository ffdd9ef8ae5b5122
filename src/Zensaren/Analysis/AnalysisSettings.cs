using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Analysis;

/// <summary>The model's engineering checks (`analysisOptions`): which
/// members are sized (slabs, walls, both or none) and the mesh the
/// numerical checks use, in metres. The defaults (both, 0.50 m) are what an
/// absent record means, and setting them is an edit; read it with
/// <see cref="Of"/>, keep it as a record.</summary>
public sealed record AnalysisSettings(string Shells = "both", double MeshSize = AnalysisSettings.DefaultMesh)
{
    /// <summary>The <c>analysisOptions.shells</c> words.</summary>
    public static readonly string[] ShellChoices = ["both", "slabs", "walls", "none"];

    /// <summary>The attr key.</summary>
    public const string Key = "analysisOptions";

    /// <summary>The mesh when none is set, in metres.</summary>
    public const double DefaultMesh = 0.5;

    /// <summary>The finest and the coarsest meshes accepted, in metres.</summary>
    public const double MinMesh = 0.05, MaxMesh = 5;

    /// <summary>The least shape functions along a mesh side.</summary>
    public const int PerSide = 4;

    /// <summary>Are the slabs sized?</summary>
    public bool Slabs => Shells is "both" or "slabs";

    /// <summary>Are the walls sized?</summary>
    public bool Walls => Shells is "both" or "walls";

    /// <summary>The settings a model carries; absent or unusable parts, the
    /// defaults.</summary>
    public static AnalysisSettings Of(IModelView m)
    {
        // Any missing project or record that is not an object yields the defaults (both, 0.50 m)
        // rather than an error.
        if (Zensaren.Platform.Spatial.Project(m)?.Attrs[Key] is not JsonObject a) return new();
        // An unknown shells word reads as both.
        string shells = (string?)a["shells"] is { } v && ShellChoices.Contains(v) ? v : "both";
        // A mesh that is out of range, non-finite or not a number falls back to 0.50 m, so a bad
        // stored value never reaches the checks. For example, 0.04 or 6 reads as 0.5.
        double mesh = Json.Number(a["meshSize"]) is { } g && double.IsFinite(g) && g is >= MinMesh and <= MaxMesh
            ? g : DefaultMesh;
        return new(shells, mesh);
    }

    /// <summary>What the record reports, the defaults spelt out.</summary>
    public JsonObject ToJson() => new()
    {
        ["shells"] = Shells,
        ["meshSize"] = MeshSize,
        ["perSide"] = PerSide,
        ["default"] = new JsonObject { ["shells"] = "both", ["meshSize"] = DefaultMesh },
    };

    /// <summary>Merges an <c>edit-analysis-options</c> object into the
    /// project's record: a key's value to replace it, its null to withdraw
    /// it (shells back to both, meshSize back to 0.50 m); every edit is one
    /// undoable version.</summary>
    public static void Write(ICommandContext ctx, JsonObject a)
    {
        // Reject an edit that names neither key, so no empty version is recorded.
        if (!a.ContainsKey("shells") && !a.ContainsKey("meshSize"))
            throw new CommandException("Say the shells, the mesh size or both.");
        var proj = Spatial.Project(ctx.Model) ?? throw new CommandException("The model has no project.");
        var att = proj.CloneAttrs();
        // Work on a deep copy so the old version's record stays untouched and the change can be
        // undone.
        var o = att[Key] is JsonObject x ? (JsonObject)x.DeepClone() : new JsonObject();
        if (a.ContainsKey("shells"))
        {
            // A JSON null withdraws the key, so reading it later gives the default again.
            if (a["shells"] is null) o.Remove("shells");
            else if ((string?)a["shells"] is { } s && ShellChoices.Contains(s)) o["shells"] = s;
            else throw new CommandException("The shells are one of " + string.Join(", ", ShellChoices) + ".");
        }
        if (a.ContainsKey("meshSize"))
        {
            // Bounds are inclusive: 0.05 and 5 are accepted.
            if (a["meshSize"] is null) o.Remove("meshSize");
            else if (Json.Number(a["meshSize"]) is { } mesh && double.IsFinite(mesh) && mesh is >= MinMesh and <= MaxMesh)
                o["meshSize"] = mesh;
            else throw new CommandException(
                $"The mesh size is a length in metres from {MinMesh.ToString(CultureInfo.InvariantCulture)} to "
                + $"{MaxMesh.ToString(CultureInfo.InvariantCulture)}.");
        }
        // Drop the key before re-adding it so that an edit which withdraws both values leaves no
        // empty analysisOptions behind; an absent record already reads as the defaults.
        att.Remove(Key);
        if (o.Count > 0) att[Key] = o;
        // The whole project is replaced at once, which makes it a single undoable version.
        ctx.Replace(proj.With(attrs: att));
    }
}
