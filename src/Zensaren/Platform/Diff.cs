using System.Text.Json.Nodes;

namespace Zensaren.Platform;

/// <summary>What a change did to the model, as the clients need it: the elements and relations
/// added or changed (as JSON), those removed, and the bodies of the elements to draw again.
/// A reset diff replaces everything a client holds.</summary>
public sealed class Diff
{
    public bool Reset { get; init; }
    public List<DiffNode> Nodes { get; } = [];
    public List<string> RemovedNodes { get; } = [];
    public List<RenderItem> Render { get; } = [];
    public List<string> RenderRemoved { get; } = [];

    public bool Empty => !Reset && Nodes.Count == 0 && RemovedNodes.Count == 0 && Render.Count == 0 && RenderRemoved.Count == 0;
}

/// <summary>An element or relation as it is now.</summary>
public sealed record DiffNode(string Id, JsonObject Data);

/// <summary>One body of an element to draw: triangles over positions, with its colour.</summary>
public sealed record RenderItem(string NodeId, string Key, string Color, float[] Positions, int[] Indices);
