using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using Zensaren.Alignments;
using Zensaren.Geometry;
using Zensaren.Drawing.Documents;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

public static partial class LandXml
{
    /// <summary>Registered alignment sources — called at export to gather the document's
    /// lines in model coordinates.</summary>
    public static IReadOnlyList<Func<IModelView, IEnumerable<AlignmentOut>>> AlignmentSources { get; set; } = [];
    /// <summary>Parses a LandXML (metric or US feet, per the document's linear unit) into its
    /// TINs in model units.</summary>
    public static List<Surface> Surfaces(string xml)
    {
        XDocument doc;
        try { doc = XDocument.Parse(xml); }
        catch (XmlException e) { throw new CommandException("Not a LandXML file: " + e.Message); }

        var result = new List<Surface>();
        double scale = LinearUnit(doc);
        foreach (XElement s in doc.Descendants().Where(e => e.Name.LocalName == "Surface"))
        {
            var pts = new List<Vec3>();
            foreach (XElement p in s.Descendants().Where(e => e.Name.LocalName == "P"))
            {
                // Commas and any whitespace act as separators; a token that won't parse becomes
                // NaN, and the finiteness check then drops that point.
                var nums = p.Value.Split(new[] { ' ', '\t', '\n', '\r', ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : double.NaN)
                    .ToArray();
                // Extra values after the first three are ignored, and a point with fewer than
                // three is skipped, not an error.
                if (nums.Length < 3 || !nums.Take(3).All(double.IsFinite)) continue;
                // The file stores northing, easting, height, while the model keeps easting as X;
                // all three are scaled to metres.
                pts.Add(new Vec3(nums[1] * scale, nums[0] * scale, nums[2] * scale)); // N E z → E N z
            }

            // A surface with fewer than three usable points is dropped. Faces are only counted,
            // and point ids are not read.
            if (pts.Count >= 3)
            {
                // Triangle definitions are not rebuilt here; only the face count is kept.
                int faces = s.Descendants().Count(e => e.Name.LocalName == "F");
                result.Add(new Surface((string?)s.Attribute("name") ?? "Surface", pts, faces));
            }
        }

        return result;
    }
}
