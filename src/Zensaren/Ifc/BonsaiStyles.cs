using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Zensaren.Drawing;
using Zensaren.Drawing.Hatch;
using Zensaren.Drawing.Views;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Ifc;

/// <summary>
/// The model's drawing styles for Bonsai (BlenderBIM): a CSS sheet per model with the lines the project's pen
/// table gives per IFC class, and for each IfcMaterial and IfcMaterialLayerSet (by its core layer) the fill and
/// hatch of the cut and of the projection. The hatches are SVG patterns, written as a patterns file beside the
/// sheet. A material with no fill in the cut is filled white.
/// </summary>
public static class BonsaiStyles
{
	public const string SetName = "BBIM_Documentation";

	public const string StylesheetKey = "StylesheetPath";
	public const string PatternsKey = "PatternsPath";

	/// <summary>The drawing scale the line styles are resolved at.</summary>
	private const double Scale = 100;

	/// <summary>Bonsai's ClassName: every non-alphanumeric character away — what it makes the CSS class from.</summary>
	public static string ClassName(string name) => Regex.Replace(name, "[^0-9a-zA-Z]+", "");

	/// <summary>The sheet and the patterns files' names, made from the IFC file's name.</summary>
	public static (string Css, string Patterns) FileNames(string ifcName)
	{
		string stem = Path.GetFileNameWithoutExtension(ifcName);
		if (stem.Length == 0)
		{
			stem = "project";
		}
		return (stem + ".css", stem + "-patterns.svg");
	}

	private static string N(double v) => Math.Round(v, 4).ToString("0.####", CultureInfo.InvariantCulture);

	/// <summary>The CSS and the patterns file for one project: the rules, one per style, and a fill per hatch the project uses.</summary>
	public static Sheet Of(IModelView m)
	{
		Entity? project = Platform.Spatial.Project(m);
		LineStyles.PenTable penTable = LineStyles.ReadTable(project?.Attrs["penTable"]);
		LineStyles.Resolver? lines = LineStyles.For(project?.Attrs["objectStyles"] as System.Text.Json.Nodes.JsonObject,
			null, null, penTable, Scale, null);
		StyleBook book = DraftingResources.Book(m);
		(double cutPen, double seen, double hidden, double overhead, _) = Pens.Default;
		Patterns patterns = new(DraftingResources.Patterns(m), overhead);

		// The shared sheet: what the CSS has that doesn't vary by object.
		StringBuilder css = new();
		css.Append(
			"/* Drawing styles for Bonsai (BlenderBIM), written by Zensaren with the IFC export: the project's materials, pens and text.\n" +
			"   Paper millimetres. Bonsai puts on what it draws the IFC class, material-<name> (or layer-material-<name>, layer by layer)\n" +
			"   and cut, projection or surface; the hatches are in the patterns file beside this one (url(#id)). */\n\n");
		css.Append("* { stroke-linecap: round; stroke-linejoin: round; }\n");
		css.Append($".cut {{ fill: white; stroke: black; stroke-width: {N(cutPen)}; fill-rule: evenodd; }}\n");
		css.Append($".projection {{ fill: white; stroke: black; stroke-width: {N(seen)}; }}\n");
		css.Append(".surface { fill: white; stroke: none; }\n");
		css.Append($"path.outline {{ stroke-width: {N(seen)}; }}\npath.boundary {{ stroke-width: {N(seen)}; }}\npath.crease {{ stroke-width: {N(hidden)}; }}\n");
		css.Append($"path.sharp {{ stroke-width: {N(hidden)}; }}\npath.flush {{ stroke-width: {N(overhead)}; }}\n");
		css.Append($".IfcAnnotation {{ fill: none; stroke: black; stroke-width: {N(seen)}; }}\n");
		double textHeight = book.TextStyles.FirstOrDefault()?.Height ?? 2.5;
		css.Append($"text {{ fill: black; stroke: none; font-family: sans-serif; font-size: {N(textHeight)}px; }}\n");
		foreach ((string size, double factor) in new[] { ("title", 2.0), ("header", 1.4), ("large", 1.4),
			("regular", 1.0), ("small", 0.7) })
		{
			css.Append($"text.{size} {{ font-size: {N(textHeight * factor)}px; }}\n");
		}
		css.Append('\n');

		// Objects: per IFC class with a line style category, its cut and projection lines.
		List<string> classes = [.. m.Entities.Select(e => (string?)e.Attrs["ifcClass"] ?? e.Class)
			.Where(c => c.StartsWith("Ifc", StringComparison.Ordinal) && LineStyles.CategoryOf(c) != null)
			.Distinct().Order(StringComparer.Ordinal)];
		if (lines is not null)
		{
			foreach (string c in classes)
			{
				foreach ((string weight, string selector) in new[] { ("cut", "cut"), ("projection", "projection") })
				{
					ResolvedLine? line = lines(weight, c, null);
					if (line is null || (!line.WidthMm.HasValue && line.Color is null && (line.Dash is null || line.Dash.Length == 0)))
					{
						continue;
					}
					List<string> parts = [];
					if (line.WidthMm is { } width)
					{
						parts.Add($"stroke-width: {N(width)}");
					}
					if (line.Color is { Length: > 0 } hex)
					{
						parts.Add($"stroke: {hex}");
					}
					if (line.Dash is { Length: > 0 } dash)
					{
						parts.Add($"stroke-dasharray: {string.Join(" ", dash.Select(N))}");
					}
					css.Append($".{c}.{selector}, .{c} .{selector} {{ {string.Join("; ", parts)}; }}\n");
				}
			}
		}
		css.Append('\n');

		// Materials: one rule per CSS class, from the IfcMaterials first and then the layer sets' core layers,
		// each class being written once.
		Dictionary<string, string> taken = new(StringComparer.Ordinal);
		foreach (Entity material in m.OfClass("IfcMaterial").OrderBy(x => x.Name, StringComparer.Ordinal))
		{
			Material(material.Name, material, layerToo: true);
		}
		foreach (Entity set in m.OfClass("IfcMaterialLayerSet").OrderBy(x => x.Name, StringComparer.Ordinal))
		{
			IReadOnlyList<MaterialLayer> layers = Layers.Read(set);
			if (layers.Count == 0)
			{
				continue;
			}
			MaterialLayer core = layers[Math.Clamp(Layers.CoreIndex(layers), 0, layers.Count - 1)];
			Entity? material = m.Get(core.Material);
			if (!taken.ContainsKey(ClassName(set.Name)))
			{
				css.Append($"/* Layer set \"{set.Name}\": its core, {material?.Name ?? core.Material}. */\n");
				Material(set.Name, material, layerToo: false);
			}
		}
		return new Sheet(css.ToString(), patterns.Svg());

		void Material(string name, Entity? material, bool layerToo)
		{
			string key = ClassName(name);
			if (key.Length == 0)
			{
				return;
			}
			if (taken.TryGetValue(key, out string? owner))
			{
				if (owner != name)
				{
					css.Append($"/* \"{name}\" makes the same class as \"{owner}\": the first one's styles. */\n");
				}
				return;
			}
			taken[key] = name;
			// The cut: fill, white where the material has none. A membrane draws nothing.
			ResolvedMaterial cut = MaterialGraphics.Resolve(material, "section", name);
			string? fill = cut.Membrane ? null : patterns.Fill(cut.Hatch, cut.HatchScale, cut.Fill, background: "white");
			List<string> members = [$".cut.material-{key}", $".surface.material-{key}",
				$".material-{key} .cut", $".material-{key} .surface"];
			if (layerToo)
			{
				members.AddRange([$".cut.layer-material-{key}", $".surface.layer-material-{key}"]);
			}
			css.Append($"{string.Join(", ", members)} {{ fill: {fill ?? "white"}; }}\n");
			// The projection: the elevation hatch over a white background.
			ResolvedMaterial elevation = MaterialGraphics.Resolve(material, "elevation", name);
			string? projection = patterns.Fill(elevation.Hatch, elevation.HatchScale, null, background: "white");
			if (projection is not null)
			{
				css.Append($".projection.material-{key}, .material-{key} .projection {{ fill: {projection}; }}\n");
			}
		}
	}

	/// <summary>The SVG's line patterns: a tile per hatch line family with its dashing, and one pattern per look stacking them.</summary>
	private sealed class Patterns(IReadOnlyList<HatchPattern> extra, double pen)
	{
		private readonly Dictionary<string, string> made = new(StringComparer.Ordinal);
		private readonly StringBuilder svg = new();

		/// <summary>The fill for a hatch name (and scale, and background colour): the plain fill with no pattern, a hatch's url(#id), created once per look.</summary>
		public string? Fill(string? hatch, double scale, string? fill, string? background = null)
		{
			string? desired = fill ?? background;
			if (string.IsNullOrEmpty(hatch))
			{
				return fill;
			}
			HatchPattern? pattern = HatchLibrary.Find(hatch.Equals("BATT", StringComparison.OrdinalIgnoreCase) ? "INSULATION" : hatch, extra);
			if (pattern is null)
			{
				return fill;
			}
			if (pattern.Solid)
			{
				return "black";
			}
			if (scale <= 0 || !double.IsFinite(scale))
			{
				scale = 1;
			}
			string id = "zensaren-" + ClassName(pattern.Name).ToLowerInvariant() +
				(Math.Abs(scale - 1) > 1e-9 ? "-x" + N(scale).Replace('.', '_') : "") +
				(desired is { Length: > 0 } ? "-" + ClassName(desired).ToLowerInvariant() : "");
			if (!made.ContainsKey(id))
			{
				made[id] = Make(id, pattern, scale, desired);
			}
			return $"url(#{id})";
		}

		private string Make(string id, HatchPattern p, double scale, string? bg)
		{
			List<string> tiles = [];
			int n = 0;
			foreach (HatchLineFamily f in p.Families)
			{
				if (Math.Abs(f.DeltaY) < 1e-9)
				{
					continue;
				}
				string tile = $"{id}-{n++}";
				double over = Math.Abs(f.DeltaY);
				(string? dash, double length) = Dashes(f.Dashes);
				double width = length > 0 ? length : 10;
				double skew = Math.Atan(f.DeltaX / f.DeltaY) * 180 / Math.PI;
				string inner = $"scale({N(scale)} {N(-scale)}) translate({N(f.Origin.X)} {N(f.Origin.Y)}) rotate({N(f.AngleDeg)}) skewX({N(skew)}) translate(0 {N(-over / 2)})";
				svg.Append($"  <pattern id=\"{tile}\" patternUnits=\"userSpaceOnUse\" width=\"{N(width)}\" height=\"{N(over)}\" patternTransform=\"{inner}\">")
					.Append($"<line x1=\"0\" y1=\"{N(over / 2)}\" x2=\"{N(width)}\" y2=\"{N(over / 2)}\" stroke=\"black\" stroke-width=\"{N(pen / scale)}\"")
					.Append(dash is not null ? $" stroke-dasharray=\"{dash}\"" : "").Append("/></pattern>\n");
				tiles.Add(tile);
			}
			svg.Append($"  <pattern id=\"{id}\" patternUnits=\"userSpaceOnUse\" width=\"{N(1000)}\" height=\"{N(1000)}\">");
			if (bg is { Length: > 0 })
			{
				svg.Append($"<rect width=\"{N(1000)}\" height=\"{N(1000)}\" fill=\"{bg}\"/>");
			}
			foreach (string tile in tiles)
			{
				svg.Append($"<rect width=\"{N(1000)}\" height=\"{N(1000)}\" fill=\"url(#{tile})\"/>");
			}
			svg.Append("</pattern>\n");
			return id;
		}

		/// <summary>The pattern's dashing as an SVG dash array (runs of the same kind folded together, an odd count padded with a zero) and its total length.</summary>
		private static (string? Dash, double Length) Dashes(IReadOnlyList<double> d)
		{
			if (d.Count == 0)
			{
				return (null, 0);
			}
			List<double> segs = [];
			bool? on = null;
			foreach (double e in d)
			{
				bool draw = e >= 0;
				double v = e == 0 ? 0.01 : Math.Abs(e);
				if (on is null && !draw)
				{
					segs.Add(0);
					on = true;
				}
				if (on == draw)
				{
					segs[^1] += v;
				}
				else
				{
					segs.Add(v);
					on = draw;
				}
			}
			if (segs.Count % 2 == 1)
			{
				segs.Add(0);
			}
			double total = segs.Sum();
			return total > 0 ? (string.Join(" ", segs.Select(N)), total) : (null, 0);
		}

		public string Svg() =>
			"<svg xmlns=\"http://www.w3.org/2000/svg\">\n  <!-- Hatch patterns for Bonsai's drawings, written by Zensaren with the IFC export (paper millimetres). -->\n" +
			svg + "</svg>\n";
	}

	/// <summary>The .css and the patterns file's contents.</summary>
	public sealed record Sheet(string Css, string Patterns);
}
