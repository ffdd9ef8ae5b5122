using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Package;

/// <summary>One part of a project file: its path, the SHA-256 and size of its bytes, and the module it belongs to.</summary>
public sealed record PackagePart(string Path, string Sha256, long Size, string? Module = null);

/// <summary>A module the project was saved with.</summary>
public sealed record PackageModule(string Id, string Name);

/// <summary>A module's text (a script, a graph) saved under the text folders.</summary>
public sealed record ModuleText(string Module, string Path, string Text);

/// <summary>What a project file holds, written first: its format and version, the app and product
/// that saved it, the modules, every part, which module each class belongs to, and the other tools'
/// entries carried along.</summary>
public sealed record PackageManifest(string Format, int Version, string App, string Product,
    IReadOnlyList<PackageModule> Modules, IReadOnlyList<PackagePart> Parts, IReadOnlyDictionary<string, string> Classes)
{
    public IReadOnlyList<PackagePart>? Foreign { get; init; }
}

/// <summary>A save before it is written: the manifest and the parts' bytes.</summary>
public sealed record PackageBuild(PackageManifest Manifest, IReadOnlyList<(PackagePart Part, byte[] Bytes)> Parts);

/// <summary>What a write says: why saving over the file was refused, its warnings, and the issued
/// files it wrote with their sizes.</summary>
public sealed class PackageWriteReport
{
    public string? Refuse { get; set; }
    public List<string> Warnings { get; } = [];
    public Dictionary<string, long> Issues { get; } = [];
}

/// <summary>What an open reads: the model's entities and relations in model order, the class→module
/// map, the document and the manifest.</summary>
public sealed record PackageContent(IReadOnlyList<Entity> Entities, IReadOnlyList<Relation> Relations,
    IReadOnlyDictionary<string, string> Classes, JsonObject Document, PackageManifest Manifest);

/// <summary>A saved version of the project (versions/index.json): its number, name and time, the
/// manifest of what it held, and its revisions.</summary>
public sealed record PackageVersion(int Number, string? Name, DateTimeOffset? At, PackageManifest Manifest, IReadOnlyList<PackageRevision> Revisions);

/// <summary>A revision of a version: its number, time and manifest.</summary>
public sealed record PackageRevision(int Number, DateTimeOffset? At, PackageManifest Manifest);

/// <summary>The versions/index.json body.</summary>
public sealed record PackageVersionIndex(IReadOnlyList<PackageVersion> Versions);
