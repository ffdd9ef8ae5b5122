using System;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Model;

namespace Zensaren.Drafting.Cad
{
    /// <summary>
    /// A drafting layer: colour, line weight, line type, visibility and lock state.
    /// </summary>
    public sealed record CadLayer(string Name, string Color = "#18181b",
                                  double Weight = 0.25, string LineType = "continuous",
                                  bool Visible = true, bool Locked = false)
    {
        /// <summary>The built-in line type names.</summary>
        public static readonly string[] LineTypes = { "continuous", "dashed", "dotted", "dashdot" };

        /// <summary>The dash pattern this draws as, or null when it draws continuous.</summary>
        public double[] Dash
        {
            get
            {
                var p = Dashes.Of(LineType);
                // An empty pattern is treated like null, so callers need only one check before
                // drawing continuous.
                return p == null || p.Length == 0 ? null : p;
            }
        }

        /// <summary>The dash pattern this draws as, resolved against the standard in force.</summary>
        public double[] DashIn(StyleBook book)
        {
            var p = Standards.DashOf(book, LineType);
            return p == null || p.Length == 0 ? null : p;
        }

        /// <summary>
        /// These keys must match the ones From reads back.
        /// </summary>
        public JsonObject ToJson() => new JsonObject
        {
            ["name"] = Name, ["color"] = Color, ["weight"] = Weight,
            ["lineType"] = LineType, ["visible"] = Visible, ["locked"] = Locked,
        };

        /// <summary>
        /// A layer read off disk, or null when it is not an object or has no name.
        /// </summary>
        public static CadLayer From(JsonNode n)
        {
            var o = n as JsonObject;
            // A non-object node leaves o null, so name is null and the layer is skipped. Trimming
            // also rejects names that are only whitespace.
            var name = ((string)o?["name"])?.Trim();
            if (string.IsNullOrEmpty(name)) return null;
            var lt = (string)o["lineType"];
            // Weight is clamped to 0.05–2, so 5 reads as 2 and a missing weight as 0.25. A line
            // type is kept only when it is 1 to 64 characters long. It is not checked against
            // LineTypes.
            return new CadLayer(name, (string)o["color"] ?? "#18181b",
                Math.Clamp(Json.Number(o["weight"]) ?? 0.25, 0.05, 2),
                lt is { Length: > 0 and <= 64 } ? lt : "continuous",
                ReadBool(o?["visible"], true), ReadBool(o?["locked"], false));
        }

        /// <summary>A bool off the wire, or the default when it is missing or not a bool.</summary>
        internal static bool ReadBool(JsonNode x, bool d) =>
            x is JsonValue v && v.TryGetValue(out bool b) ? b : d;
    }
}
