using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>Plan points and map coordinates, one to the other, through the project's location.</summary>
public static class GeoRef
{
    public static bool Georeferenced(IModelView m) => Location.Survey(m) is not null;

    // Map east and map north as directions on the plan.
    private static (Vec2 East, Vec2 North) Axes(IModelView m)
    {
        double a = (Location.Base(m).NorthAngle ?? 0) * Math.PI / 180;
        return (new Vec2(Math.Cos(a), Math.Sin(a)), new Vec2(-Math.Sin(a), Math.Cos(a)));
    }

    public static (double E, double N) ToMap(IModelView m, Vec2 p)
    {
        var s = Location.Survey(m) ?? new Location.SurveyPoint(0, 0, 0);
        var (east, north) = Axes(m);
        Vec2 rel = p - Location.Base(m).At;
        return (s.Easting + Vec2.Dot(rel, east), s.Northing + Vec2.Dot(rel, north));
    }

    public static Vec2 ToPlan(IModelView m, double e, double n)
    {
        var s = Location.Survey(m) ?? new Location.SurveyPoint(0, 0, 0);
        var (east, north) = Axes(m);
        return Location.Base(m).At + east * (e - s.Easting) + north * (n - s.Northing);
    }
}
