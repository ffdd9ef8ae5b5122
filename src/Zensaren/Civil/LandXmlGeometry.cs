using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Zensaren.Alignments;
using Zensaren.Geometry;
using Zensaren.Drawing.Documents;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>Geometry LandXML — import (surfaces) and export (surfaces + alignments). Metric,
/// northing-easting: XML x = N, y = E, z = height. LandXML Rot="ccw" is a left curve —
/// exactly Zensaren's convention.</summary>
public static partial class LandXml
{
    private static readonly Dictionary<HorizontalType, string> SpiralTypes = new()
    {
        [HorizontalType.ClothoidSpiral] = "clothoid", [HorizontalType.CubicParabola] = "cubic",
        [HorizontalType.BlossSpiral] = "bloss", [HorizontalType.CosineSpiral] = "cosine",
        [HorizontalType.SinusoidSpiral] = "sinusoid", [HorizontalType.BiquadraticParabola] = "biquadratic",
        [HorizontalType.Bessel3Spiral] = "weinerBogen",
    };

    private static readonly Dictionary<CantType, string> CantTransitions = new()
    {
        [CantType.LinearClothoid] = "clothoid",
        [CantType.LinearBlossCurve] = "bloss",
        [CantType.LinearCosineCurve] = "cosine",
        [CantType.LinearSinusoidCurve] = "sinusoid",
        [CantType.LinearBiquadraticParabola] = "biquadraticParabola",
        [CantType.LinearBessel3Spiral] = "weinerBogen",
    };

    /// <summary>An alignment exported with its ruling speeds, optional description (feature
    /// "Speeds"), and any station equations (LandXML <c>StaEquation</c>).
    /// <paramref name="Existing"/> are measured ('as-built') track points (chainage, station,
    /// slew, lift).</summary>
    public sealed record AlignmentOut(string Id, string Name, Alignment Alignment,
        IReadOnlyList<SpeedOut>? Speeds = null, string? Description = null,
        IReadOnlyList<StationEquation>? Equations = null,
        IReadOnlyList<ExistingPoint>? Existing = null);

    /// <summary>One ruling-speed breakpoint (m/s) from <paramref name="From"/> (station
    /// units) onward; an optional <paramref name="MinSpeed"/> accompanies it.</summary>
    public sealed record SpeedOut(double From, double Speed, double? MinSpeed = null);

    /// <summary>An as-built track point on the alignment: <paramref name="Chainage"/> along
    /// it, its <paramref name="Station"/> (model station units), the model point and its
    /// <paramref name="Slew">slew</paramref> (+ left) and <paramref name="Lift">lift</paramref>
    /// (+ up) in model units.</summary>
    public sealed record ExistingPoint(double Chainage, double Station, Vec3 P,
        double Slew, double Lift);

    /// <summary>A LandXML surface TIN in project coordinates, as stored: easting = X,
    /// northing = Y, elevation in model units (<paramref name="Points"/> ≥ 3).</summary>
    public sealed record Surface(string Name, List<Vec3> Points, int Faces);

    /// <summary>Writes <paramref name="surfaces"/> (name, TIN, elevation offset) and
    /// <paramref name="alignments"/> as LandXML, points stored northing-easting (x = N, y = E,
    /// z = height + offset).</summary>
    public static string Write(IReadOnlyList<(string Name, Tin Tin, double Offset)> surfaces,
        IReadOnlyList<AlignmentOut>? alignments = null)
    {
        StringBuilder sb = new();
        DateTime now = DateTime.UtcNow;
        sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
        sb.Append($"<LandXML xmlns=\"http://www.landxml.org/schema/LandXML-1.2\" version=\"1.2\" date=\"{now:yyyy-MM-dd}\" time=\"{now:HH:mm:ss}\">\n");
        sb.Append("  <Units><Metric linearUnit=\"meter\" areaUnit=\"squareMeter\" volumeUnit=\"cubicMeter\" temperatureUnit=\"celsius\" pressureUnit=\"milliBars\" angularUnit=\"decimal degrees\" directionUnit=\"decimal degrees\"/></Units>\n");
        sb.Append("  <Application name=\"Zensaren\" manufacturer=\"Dorrovel BIM Studio\"/>\n");

        if (surfaces.Count > 0)
        {
            sb.Append("  <Surfaces>\n");
            foreach ((string name, Tin tin, double offset) in surfaces)
            {
                sb.Append($"    <Surface name=\"{Esc(name)}\">\n      <Definition surfType=\"TIN\">\n        <Pnts>\n");
                // Point ids are 1-based, so the 0-based triangle indices below get 1 added to
                // match.
                for (int i = 0; i < tin.Points.Count; i++)
                {
                    var p = tin.Points[i];
                    // Tin X is easting and Y northing, so Y is written first. The offset is
                    // applied to height only.
                    sb.Append($"          <P id=\"{i + 1}\">{F(p.Y)} {F(p.X)} {F(p.Z + offset)}</P>\n"); // N E z
                }
                sb.Append("        </Pnts>\n        <Faces>\n");
                foreach ((int a, int b, int c) in tin.Triangles)
                    sb.Append($"          <F>{a + 1} {b + 1} {c + 1}</F>\n");
                sb.Append("        </Faces>\n      </Definition>\n    </Surface>\n");
            }
            sb.Append("  </Surfaces>\n");
        }

        // 'Existing' CgPoints per alignment (northing easting [height]; kilometric chainage
        // in the description).
        foreach (AlignmentOut al in alignments ?? [])
        {
            if (al.Existing is { Count: > 0 })
            {
                sb.Append($"  <CgPoints name=\"{Esc(al.Name)} existing\" desc=\"Measured centre line\">\n");
                for (int i = 0; i < al.Existing.Count; i++)
                {
                    ExistingPoint e = al.Existing[i];
                    // A height is added only when Z is known; a NaN height writes a 2-D point.
                    sb.Append($"    <CgPoint name=\"{Esc(al.Name)} {i + 1}\" code=\"EXISTING\" desc=\"{Km(e.Chainage)}\">{NE(e.P.X, e.P.Y)}{(double.IsNaN(e.P.Z) ? "" : " " + F(e.P.Z))}</CgPoint>\n");
                }
                sb.Append("  </CgPoints>\n");
            }
        }

        if (alignments != null && alignments.Count > 0)
        {
            sb.Append("  <Alignments>\n");
            foreach (var a in alignments)
                WriteAlignment(sb, a);
            sb.Append("  </Alignments>\n");
        }

        sb.Append("</LandXML>\n");
        return sb.ToString();
    }

    /// <summary>CoordGeom with exact element geometry, station equations, profile, cant and
    /// the speed and track-shift features.</summary>
    private static void WriteAlignment(StringBuilder sb, AlignmentOut a)
    {
        PreparedAlignment pre = a.Alignment.Prepared();
        PreparedHorizontal h = pre.Horizontal;
        IReadOnlyList<VerticalSegment> vsegs = a.Alignment.Vertical ?? [];
        // Points without a height can't go into the 2-D profile, and they are sorted by station
        // because a profile list is read in order.
        var existing = a.Existing?.Where(q => !double.IsNaN(q.P.Z)).OrderBy(q => q.Station).ToList()
                       ?? [];
        // Metres to millimetres, one decimal place; a missing value gives an empty field.
        string Mm(double v) => double.IsNaN(v) ? "" : (v * 1000).ToString("0.0", CultureInfo.InvariantCulture);
        // Curvature zero means a straight end, which LandXML marks as an infinite radius.
        string R(double r) => r == 0 ? "INF" : F(Math.Abs(1 / r));
        bool hasVertical = vsegs.Count > 0 && pre.Vertical != null;
        // Vertical positions are relative to the alignment start; this adds the start station.
        string St(double s) => F(pre.StartStation + s);

        sb.Append($"    <Alignment name=\"{Esc(a.Name)}\" length=\"{F(pre.Length)}\" staStart=\"{F(pre.StartStation)}\"{(a.Description != null ? $" desc=\"{Esc(a.Description)}\"" : "")}>\n      <CoordGeom>\n");
        for (int i = 0; i < h.Segments.Count; i++)
        {
            HorizontalSegment s = h.Segments[i].Segment;
            double start = h.Starts[i], len = s.Length;
            // The plan is evaluated at both ends so the start and end points agree with the
            // prepared geometry, not only with the segment's own data.
            PlanPoint p1 = h.At(start), p2 = h.At(start + len);
            double k1 = Alignment.CurvatureOf(s.StartRadius), k2 = Alignment.CurvatureOf(s.EndRadius);
            // A segment with zero curvature at both ends is written as a line, whatever its type.
            if (s.Type == HorizontalType.Tangent || (k1 == 0 && k2 == 0))
            {
                sb.Append($"        <Line length=\"{F(len)}\"><Start>{NE(p1.X, p1.Y)}</Start><End>{NE(p2.X, p2.Y)}</End></Line>\n");
            }
            else if (s.Type == HorizontalType.CircularArc)
            {
                double k = k1 != 0 ? k1 : k2;
                // The centre lies 1/k along the left normal; a negative k puts it on the right.
                var center = p1.P + p1.Left * (1 / k);
                sb.Append($"        <Curve rot=\"{(k > 0 ? "ccw" : "cw")}\" radius=\"{F(Math.Abs(1 / k))}\" length=\"{F(len)}\"><Start>{NE(p1.X, p1.Y)}</Start><Center>{NE(center.X, center.Y)}</Center><End>{NE(p2.X, p2.Y)}</End></Curve>\n");
            }
            else // transition: exact elements (LandXML 1.x requires point data — not chord-only)
            {
                // Cross product of the unit start and end tangents, i.e. the sine of the turn
                // across the spiral; near zero the tangents are parallel and have no intersection.
                double d = Math.Cos(p1.Direction) * Math.Sin(p2.Direction)
                           - Math.Sin(p1.Direction) * Math.Cos(p2.Direction);
                // Distance along the start tangent to where it meets the end tangent, from solving
                // p1 + t·T1 = p2 + s·T2; parallel tangents fall back to half the length so a PI is
                // always written.
                double t = Math.Abs(d) > 1e-12
                    ? ((p2.X - p1.X) * Math.Sin(p2.Direction) - (p2.Y - p1.Y) * Math.Cos(p2.Direction)) / d
                    : len / 2;
                // The tangents' intersection goes out as the spiral's PI, so the exact element is
                // carried and not just its chord.
                var pi = p1.P + p1.Tangent * t;
                sb.Append($"        <Spiral length=\"{F(len)}\" radiusStart=\"{R(k1)}\" radiusEnd=\"{R(k2)}\" rot=\"{((k1 != 0 ? k1 : k2) > 0 ? "ccw" : "cw")}\" spiType=\"{SpiralTypes.GetValueOrDefault(s.Type, "clothoid")}\"><Start>{NE(p1.X, p1.Y)}</Start><PI>{NE(pi.X, pi.Y)}</PI><End>{NE(p2.X, p2.Y)}</End></Spiral>\n");
            }
        }
        sb.Append("      </CoordGeom>\n");

        // Station equations, internal station in model position
        foreach (StationEquation e in new Stationing(pre.StartStation, pre.Length, a.Equations).Equations)
            sb.Append($"      <StaEquation staAhead=\"{F(e.Ahead)}\" staBack=\"{F(e.Back)}\" staInternal=\"{F(pre.StartStation + e.At)}\"/>\n");

        // Profile is opened only when a design profile exists or at least two measured points
        // exist; the close below must use the same test.
        if (hasVertical || existing.Count >= 2)
            sb.Append($"      <Profile name=\"{Esc(a.Name)}\">\n");
        if (existing.Count >= 2)
            sb.Append($"        <ProfSurf name=\"{Esc(a.Name)} existing\"><PntList2D>{string.Join(" ", existing.Select(q => $"{F(q.Station)} {F(q.P.Z)}"))}</PntList2D></ProfSurf>\n");
        if (hasVertical)
        {
            sb.Append($"        <ProfAlign name=\"{Esc(a.Name)}\">\n");
            // First PVI at the profile start; each curve then adds its PVI, and the closing PVI
            // follows the loop.
            sb.Append($"          <PVI>{St(vsegs[0].StartDistAlong)} {F(vsegs[0].StartHeight)}</PVI>\n");
            foreach (VerticalSegment v in vsegs)
            {
                // Grade lines have no element of their own; the PVIs of the neighbouring curves
                // and the end PVIs carry them.
                if (v.Type == VerticalType.Line) continue;
                double len = v.HorizontalLength, g1 = v.StartGradient, g2 = v.EndGradient;
                ProfilePoint? end = pre.Vertical!.At(v.EndDistAlong);
                // If the profile can't be evaluated at the segment end, a parabola is assumed,
                // where the rise is the mean grade times the length.
                double y2 = end?.Z ?? v.StartHeight + (g1 + g2) / 2 * len;
                // Offset from the curve start to the PVI, where the start and end grade lines
                // meet. Example: g1 = 0.01, g2 = −0.01, len = 200, end height equal to start gives
                // o = (0 + 2)/0.02 = 100.
                double o = Math.Abs(g1 - g2) > 1e-12 ? (y2 - v.StartHeight - g2 * len) / (g1 - g2) : len / 2;
                var pvi = St(v.StartDistAlong + o) + " " + F(v.StartHeight + g1 * o);
                if (v.Type == VerticalType.PowerCurve && v.RadiusOfCurvature is { } r && r != 0)
                    sb.Append($"          <CircCurve length=\"{F(len)}\" radius=\"{F(Math.Abs(r))}\">{pvi}</CircCurve>\n");
                else
                    sb.Append($"          <ParaCurve length=\"{F(len)}\">{pvi}</ParaCurve>\n");
            }
            VerticalSegment last = vsegs[^1];
            sb.Append($"          <PVI>{St(last.EndDistAlong)} {F(pre.Vertical!.At(last.EndDistAlong)?.Z ?? last.StartHeight)}</PVI>\n");
            sb.Append("        </ProfAlign>\n");
        }
        if (hasVertical || existing.Count >= 2)
            sb.Append("      </Profile>\n");

        // Cant termination stations (LandXml alignment subset)
        if (a.Alignment.Cant is { Segments.Count: > 0 } cant)
        {
            // one rail always at zero ⇒ rotation about the inside rail
            bool normal = cant.Segments.All(s =>
                Math.Min(Math.Abs(s.StartCantLeft), Math.Abs(s.StartCantRight)) < 1e-9
                && Math.Min(Math.Abs(s.EndLeft), Math.Abs(s.EndRight)) < 1e-9);
            sb.Append($"      <Cant name=\"{Esc(a.Name)}\" gauge=\"{F6(cant.RailHeadDistance)}\" rotationPoint=\"{(normal ? "insideRail" : "center")}\">\n");
            foreach (CantSegment s in cant.Segments)
                Station(s.StartDistAlong, s.StartCantLeft, s.StartCantRight, s.Type);
            // Each station gives the transition that starts there; the last segment's end closes
            // the list with no transition type.
            CantSegment final = cant.Segments[^1];
            Station(final.EndDistAlong, final.EndLeft, final.EndRight, null);
            sb.Append("      </Cant>\n");
        }

        void Station(double s, double left, double right, CantType? next)
        {
            double cant = right - left;
            // Cant ends can lie just outside the plan range; clamping keeps the plan lookup in
            // range.
            double curvature = h.At(Math.Clamp(s, 0, h.Length)).Curvature; // +ve left
            // On a straight there is no curvature to give the side, so the sign of the cant (right
            // minus left) picks cw or ccw.
            double k = curvature != 0 ? curvature : cant;          // straight ⇒ rotation per cant
            SpeedOut? speed = SpeedAt(a.Speeds, pre.StartStation + s);
            // The cant value is written unsigned; its side goes in the curvature attribute.
            sb.Append($"        <CantStation station=\"{F(pre.StartStation + s)}\" appliedCant=\"{F6(Math.Abs(cant))}\" curvature=\"{(k < 0 ? "cw" : "ccw")}\"");
            if (speed != null) sb.Append($" speed=\"{F(speed.Speed)}\"");
            if (next is { } n && CantTransitions.TryGetValue(n, out string? ttype))
                sb.Append($" transitionType=\"{ttype}\"");
            // Adverse only when both curvature and cant are non-zero and their signs disagree.
            if (curvature != 0 && cant != 0 && Math.Sign(curvature) != Math.Sign(cant))
                sb.Append(" adverse=\"true\"");
            sb.Append("/>\n");
        }

        if (a.Speeds is { Count: > 0 })
        {
            sb.Append("      <Feature code=\"Speeds\" source=\"Zensaren\">\n");
            foreach (SpeedOut r in a.Speeds)
                sb.Append($"        <Property label=\"{F(r.From)}\" value=\"{F(r.Speed)}{(r.MinSpeed is { } m ? " " + F(m) : "")}\"/>\n");
            sb.Append("      </Feature>\n");
        }

        // Measured shifts per station: chainage, then slew and lift in mm (+ left, and + up)
        if (a.Existing is { Count: > 0 })
        {
            sb.Append("      <Feature name=\"Shifts: chainage, slew (+ left), lift (+ up), mm\" code=\"TrackShifts\" source=\"Zensaren\">\n");
            foreach (ExistingPoint e in a.Existing.OrderBy(q => q.Station))
                sb.Append($"        <Property label=\"{F(e.Station)}\" value=\"{F(e.Chainage)} {Mm(e.Slew)} {Mm(e.Lift)}\"/>\n");
            sb.Append("      </Feature>\n");
        }

        sb.Append("    </Alignment>\n");
    }

    // Ruling speed: the band that applies at `station` (last breakpoint at or before it)
    private static SpeedOut? SpeedAt(IReadOnlyList<SpeedOut>? rows, double station)
    {
        if (rows == null || rows.Count == 0) return null;
        SpeedOut current = rows[0];
        foreach (SpeedOut r in rows)
        {
            // Speed rows must be in ascending From order; the scan stops at the first row past the
            // station, within a 1e-9 tolerance. A station before the first row still gets the
            // first row.
            if (!(r.From <= station + 1e-9)) break;
            current = r;
        }
        return current;
    }

    /// <summary>Kilometric label (e.g. '1+234.50') for a metre station, 0.01 m precision.</summary>
    private static string Km(double station)
    {
        // Floor keeps the metre part non-negative for negative stations. Example: −250 gives
        // −1+750.00.
        double km = Math.Floor(station / 1000D);
        return km.ToString("0", CultureInfo.InvariantCulture) + "+" + (station - km * 1000).ToString("000.00", CultureInfo.InvariantCulture);
    }

    /// <summary>LandXML value: invariant, up to three decimals.</summary>
    private static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    /// <summary>LandXML 1.2 data precision: cant / transition fractions to a micron.</summary>
    private static string F6(double v) => v.ToString("0.######", CultureInfo.InvariantCulture);
    private static string Esc(string s) => DocText.Xml(s);

    /// <summary>'northing easting' pair: LandXML 1.x is northing-first.</summary>
    private static string NE(double x, double y) => F(y) + " " + F(x);
}
