using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>
/// Makes a named piece of linework on a storey and layer.
///
/// Linework is named for what it represents — a contour, a crossing centre line,
/// a channel edge — not its shape, and its geometry is just its description
/// plus the plan points and optional heights that realise it. New kinds of
/// linework register a maker.
/// </summary>
public delegate JsonObject LineworkMaker(
    ICommandContext ctx, JsonObject args,
    string storeyId, string name, string layer,
    IReadOnlyList<Vec2> plan, IReadOnlyList<double> heights);
