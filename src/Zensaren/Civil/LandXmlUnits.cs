/*
 * Maps a LandXML document's declared linear unit to metres per unit; Surfaces multiplies every
 * point coordinate by it.
 */
using System.Xml.Linq;

namespace Zensaren.Civil;

public static partial class LandXml
{
    /// <summary>Metres per the document's declared linear unit (1.0 when unstated).</summary>
    public static double LinearUnit(XDocument doc)
    {
        // Only the first linearUnit found among the root's Units children counts.
        string? unit = doc.Root?.Elements()
            .FirstOrDefault(e => e.Name.LocalName == "Units")?.Elements()
            .Select(e => (string?)e.Attribute("linearUnit"))
            .FirstOrDefault(u => u != null);
        // Unrecognised names also give 1.0; "foot" turns 100 into 30.48 m.
        return unit switch
        {
            "millimeter" => 0.001,
            "centimeter" => 0.01,
            "kilometer" => 1000,
            "foot" => 0.3048,
            "USSurveyFoot" => 0.3048006096012192, // 1200/3937
            "inch" => 0.0254,
            "mile" => 1609.344,
            _ => 1.0, // metre or unstated
        };
    }
}
