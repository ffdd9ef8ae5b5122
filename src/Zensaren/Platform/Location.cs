using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>Where the project stands in the world, as its IfcProject keeps it: the survey point (the
/// map easting, northing and elevation of the base point) and the base point itself on the plan,
/// with the angle of map north on the plan (degrees, counter-clockwise).</summary>
public static class Location
{
    public sealed record SurveyPoint(double Easting, double Northing, double Elevation);
    public sealed record BasePoint(Vec2 At, double? NorthAngle);

    /// <summary>The survey point, or null for a project not placed on the map.</summary>
    public static SurveyPoint? Survey(IModelView m) =>
        Spatial.Project(m)?.Attrs["survey"] is JsonObject s && Json.Number(s["easting"]) is { } e && Json.Number(s["northing"]) is { } n
            ? new SurveyPoint(e, n, Json.Number(s["elevation"]) ?? 0) : null;

    public static BasePoint Base(IModelView m) =>
        Spatial.Project(m)?.Attrs["base"] is JsonObject b
            ? new BasePoint(new Vec2(Json.Number(b["x"]) ?? 0, Json.Number(b["y"]) ?? 0), Json.Number(b["northAngle"]))
            : new BasePoint(default, null);
}
