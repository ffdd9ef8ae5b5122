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
}

/// <summary>The parcel's corners and their coordinates.</summary>
internal sealed class ParcelCoordinates : IScheduleSource
{
    public string Kind => "parcelCoordinates";
    public string Label => "Parcel coordinates";
}

/// <summary>Civil's say in deletions and updates, and in splitting outlines and lines.</summary>
internal sealed class KindDeletion : IDeletion;
internal sealed class KindUpdate : IElementUpdate;
internal sealed class CorridorPieces : IPolylinePieces;
internal sealed class PlatformPieces : IOutlinePieces;
internal sealed class ParcelPieces : IOutlinePieces;
