using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Structure;

/// <summary>The converters that turn a line on a plan view into structural elements.</summary>
public static class LineworkConverters
{
    private static readonly string[] Plan = ["plan"];

    /// <summary>One beam per straight piece or arc of the shape.</summary>
    public static readonly LineworkConverter Beams = new("beams", "Beams", "structure", "any", Plan,
    [
        new LineworkOption("typeId", "Beam type", "type", null, null, "IfcBeamType"),
        new LineworkOption("topOffset", "Top below the level above", "length", 0.0),
    ],
    (q, v, s, o) => Along(q, v, s, o, "structure.addBeam", "A beam"),
    "A beam on each straight piece or arc.");

    /// <summary>The same, for strip footings.</summary>
    public static readonly LineworkConverter Strips = new("stripFootings", "Strip foundations", "structure", "any", Plan,
    [
        new LineworkOption("typeId", "Strip foundation type", "type", null, null, "IfcFootingType"),
    ],
    (q, v, s, o) => Along(q, v, s, o, "structure.addStripFooting", "A strip foundation"),
    "A strip foundation on each straight piece or arc.");

    /// <summary>
    /// The steps along a shape: one command per piece with length, on the storey of the plan
    /// view, carrying the chosen type and top offset.
    /// </summary>
    private static IReadOnlyList<TableStep> Along(IQueryContext q, Entity view, LineworkShape s, JsonObject o, string command, string what)
    {
        var storey = LineworkConversion.PlanStorey(q.Model, view);
        if (s.Kind == "circle")
        {
            // Thrown before any step is built, so a circle yields no elements at all.
            throw new CommandException("A circle has no straight pieces: it marks where a column goes.");
        }
        var entries = new List<TableStep>();
        foreach (var (a, b) in s.Pieces())
        {
            // Pieces shorter than a millimetre are skipped, so repeated or near-coincident points
            // make no zero-length element.
            if ((b - a).Length < 0.001)
            {
                continue;
            }
            var args = new JsonObject
            {
                ["storeyId"] = storey.Id, ["x1"] = a.X, ["y1"] = a.Y, ["x2"] = b.X, ["y2"] = b.Y,
            };
            // An arc carries its middle point as a third point; the command receives three points
            // for it and two for a straight piece.
            if (s.Kind == "arc" && s.Mid is { } m)
            {
                args["x3"] = m.X; args["y3"] = m.Y;
            }
            // An empty typeId is left out, so the command picks or makes the type itself.
            if ((string?)o["typeId"] is { Length: > 0 } ty) { args["typeId"] = ty; }
            if (LineworkConversion.Num(o, "topOffset") is { } off) { args["topOffset"] = off; }
            // The label rounds to millimetres: a piece 4.00049 m long reads as 4 m; an arc reads its own length.
            entries.Add(new TableStep(command, args, $"{what} {Math.Round(Bands.Through(a, b, s.Kind == "arc" ? s.Mid : null).Length, 3)} m on {storey.Name}"));
        }
        // Every piece was too short, or there were none, so no step can be made.
        if (entries.Count == 0) { throw new CommandException("It has no length."); }
        return entries;
    }
    /// <summary>
    /// Where a component standing on the shape goes, and the plan direction the command's
    /// <c>rotation</c> takes: the longest piece's direction, folded into 0 to 180 degrees, at the
    /// middle of a closed shape or halfway between the ends of an open one; a circle's middle,
    /// unturned.
    /// </summary>
    public static (Vec2 At, double Rotation) Spot(LineworkShape s)
    {
        // A circle, or a shape with fewer than two points, has no piece to take a direction from.
        if (s.Kind == "circle" || s.Points.Count < 2)
        {
            return (s.Middle, 0);
        }
        // On a tie in length the first such piece wins, since the ordering keeps equal pieces in
        // their order.
        var (a, b) = s.Pieces().OrderByDescending(p => (p.B - p.A).Length).First();
        var deg = Math.Atan2(b.Y - a.Y, b.X - a.X) * 180.0 / Math.PI;
        // Folded into 0 up to 180, so a line drawn either way gives one turn: -90 becomes 90, 270
        // becomes 90.
        deg = (deg % 180.0 + 180.0) % 180.0;
        // An open shape stands halfway between its first and last points, not at its middle.
        var at = s.Closed ? s.Middle : (s.Points[0] + s.Points[^1]) * 0.5;
        return (at, Math.Round(deg, 6));
    }

    /// <summary>
    /// The step that puts one component at the shape's spot, on the storey of the plan view,
    /// with the chosen type and, unless told otherwise, the shape's turn.
    /// </summary>
    private static IReadOnlyList<TableStep> At(IQueryContext q, Entity view, LineworkShape s, JsonObject o, string command, string what)
    {
        var storey = LineworkConversion.PlanStorey(q.Model, view);
        var (at, rotation) = Spot(s);
        var args = new JsonObject
        {
            ["storeyId"] = storey.Id, ["x"] = at.X, ["y"] = at.Y,
        };
        // The turn is given unless the option says not to follow the shape.
        if (o["followShape"] is not JsonValue fj || !fj.TryGetValue(out bool follow) || follow)
        {
            args["rotation"] = rotation;
        }
        if ((string?)o["typeId"] is { Length: > 0 } ty) { args["typeId"] = ty; }
        return [new(command, args, $"{what} at ({Math.Round(at.X, 3)}, {Math.Round(at.Y, 3)}) on {storey.Name}")];
    }

    /// <summary>One column where each circle, outline or mark stands, its type and turn asked here.</summary>
    public static readonly LineworkConverter Columns = new("columns", "Columns", "structure", "any", Plan,
    [
        new LineworkOption("typeId", "Column type", "type", null, null, "IfcColumnType"),
        new LineworkOption("followShape", "Turned with the shape", "bool", true),
    ],
    (q, v, s, o) => At(q, v, s, o, "structure.addColumn", "A column"),
    "A column where each circle, outline or mark stands.");

    /// <summary>One pad footing where each circle, outline or mark stands, its type and turn asked here.</summary>
    public static readonly LineworkConverter Pads = new("padFootings", "Pad footings", "structure", "any", Plan,
    [
        new LineworkOption("typeId", "Pad footing type", "type", null, null, "IfcFootingType"),
        new LineworkOption("followShape", "Turned with the shape", "bool", true),
    ],
    (q, v, s, o) => At(q, v, s, o, "structure.addPadFooting", "A pad footing"),
    "A pad footing where each circle, outline or mark stands.");

    /// <summary>Registers the structure module's converters.</summary>
    public static void Register(IModuleRegistry r)
    {
        // Each converter is registered as a service in this order.
        foreach (var c in new[] { Beams, Strips, Columns, Pads }) { r.Service(c); }
    }
}
