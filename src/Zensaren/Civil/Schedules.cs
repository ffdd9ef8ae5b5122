using System.Globalization;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>The planting schedule: plants by species.</summary>
internal sealed class PlantingSchedule : IScheduleSource
{
    public string Kind => "planting";
    public string Label => "Planting schedule";

    public const string TemplateFields = """
        { "source": "planting", "groupBy": ["species"], "count": true,
          "columns": [ { "field": "species", "heading": "Species" }, { "field": "count", "heading": "No.", "aggregate": "sum" } ] }
        """;

    public static void RegisterTemplate(IModuleRegistry r) =>
        r.Service(ShippedScheduleTemplate.Of("plantings", "Plantings by species", null, TemplateFields));

    /// <summary>One row a species, by name, with the number of its plants in every planting; a total last.</summary>
    public ScheduleGrid Grid(IQueryContext q)
    {
        var counts = q.Model.OfClass("ZensarenPlanting").SelectMany(Plantings.Plants)
            .GroupBy(p => p.Species.Name, StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase).ToList();
        List<IReadOnlyList<string>> rows = [.. counts.Select(g => (IReadOnlyList<string>)
            [g.Key, g.First().Species.Kind, g.Count().ToString(CultureInfo.InvariantCulture)])];
        if (rows.Count > 0) rows.Add(["Total", "", counts.Sum(g => g.Count()).ToString(CultureInfo.InvariantCulture)]);
        return new(Label, ["Species", "Kind", "No."], rows);
    }
}

/// <summary>The parcel's corners and their coordinates.</summary>
internal sealed class ParcelCoordinates : IScheduleSource
{
    public string Kind => "parcelCoordinates";
    public string Label => "Parcel coordinates";

    /// <summary>One row a corner of each terrain's parcel, numbered from 1 as the site plan numbers them, with its
    /// map coordinates.</summary>
    public ScheduleGrid Grid(IQueryContext q)
    {
        var rows = new List<IReadOnlyList<string>>();
        foreach (var terrain in q.Model.OfClass("IfcGeographicElement"))
        {
            var corners = ArcOutline.CornersOf(terrain, "parcel");
            if (corners.Count < 3) continue;
            for (int i = 0; i < corners.Count; i++)
            {
                var (e, n) = GeoRef.ToMap(q.Model, corners[i]);
                rows.Add([terrain.Name, (i + 1).ToString(CultureInfo.InvariantCulture),
                    e.ToString("0.000", CultureInfo.InvariantCulture), n.ToString("0.000", CultureInfo.InvariantCulture)]);
            }
        }
        return new(Label, ["Parcel", "Point", "E", "N"], rows);
    }
}

/// <summary>Civil's say in deletions and updates, and in splitting outlines and lines.</summary>
internal sealed class KindDeletion : IDeletion;
internal sealed class KindUpdate : IElementUpdate;
/// <summary>A road corridor split along its centre line: each piece takes its stretch of the path.</summary>
internal sealed class CorridorPieces : IPolylinePieces
{
    public bool Handles(Entity e) => Corridors.Is(e);
    public (List<Zensaren.Geometry.Vec2> Points, double[] Bulges) Line(Entity e)
    {
        var path = Corridors.ChainOf(e).Path.ToList();
        return (path, new double[Math.Max(0, path.Count - 1)]);
    }
    public void Piece(IModelView m, Entity e, System.Text.Json.Nodes.JsonObject attrs, PolySlice slice, bool newStart, bool newEnd) =>
        attrs["path"] = new System.Text.Json.Nodes.JsonArray([.. slice.Points.Select(p => new System.Text.Json.Nodes.JsonArray(p.X, p.Y))]);
    /// <summary>A piece from the split on starts at the road's start station plus the split's station.</summary>
    public void Rehost(ICommandContext ctx, Entity e, IReadOnlyList<PathPiece> pieces, System.Text.Json.Nodes.JsonObject args)
    {
        foreach (var piece in pieces.Where(p => p.S0 > 0))
        {
            var x = ctx.Model.Get(piece.Id)!;
            var attrs = x.CloneAttrs();
            attrs["stationStart"] = CorridorSpec.Of(e).StationStart + piece.S0;
            ctx.Replace(x.With(attrs: attrs));
        }
        // A piece of a road dug into a terrain is dug into it as the road was.
        if (Terrains.TerrainOf(ctx.Model, e.Id) is { } ground)
            foreach (var piece in pieces.Where(p => p.Id != e.Id))
                ctx.AddRelation(new Relation(ctx.NewId(), "IfcRelVoidsElement", ground.Id, new[] { piece.Id }, null));
    }
}
internal sealed class PlatformPieces : IOutlinePieces;
internal sealed class ParcelPieces : IOutlinePieces;
