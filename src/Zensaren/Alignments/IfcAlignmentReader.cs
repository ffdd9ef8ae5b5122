/*
 * Parses IFC STEP text and builds one alignment per IFCALIGNMENT, with the entity's id and its
 * third attribute as the name. Each alignment's layouts are found through IFCRELNESTS, and each
 * layout's segments through IFCRELNESTS again. Every segment's last attribute points to its
 * parameter entity, which is converted using the project's length and angle units. A trailing
 * zero-length segment is then dropped from each layer.
 */
using Zensaren.Geometry;
using Zensaren.Ifc;

namespace Zensaren.Alignments;

/// <summary>
/// Reads IFC4.3 alignments (IFCALIGNMENT with its horizontal, vertical and cant layouts): one Alignment
/// per IFCALIGNMENT.
/// </summary>
public static class IfcAlignmentReader
{
	/// <summary>
	/// All the alignments in the file, each with the id and the name of its IFCALIGNMENT.
	/// </summary>
	public static List<IfcAlignmentRead> Read(string text) =>
		Read(StepFile.Parse(text));

	public static List<IfcAlignmentRead> Read(StepFile f)
	{
		(double length, double angle) = IfcModel.ProjectUnits(f);
		List<IfcAlignmentRead> list = [];
		foreach (StepEntity e in f.OfType("IFCALIGNMENT"))
		{
			// An alignment with no horizontal layout gets an empty list, while a missing vertical
			// or cant layout stays null.
			IReadOnlyList<HorizontalSegment> horizontal = [];
			List<VerticalSegment>? vertical = null;
			CantLayer? cant = null;
			foreach (StepEntity layout in Nested(f, e.Id))
			{
				// References that do not resolve to an entity are dropped by OfType.
				List<StepEntity> segments = [.. Nested(f, layout.Id)
					.Where(s => s.Type == "IFCALIGNMENTSEGMENT")
					.Select(s => f.Get(s[s.Args.Count - 1]))
					.OfType<StepEntity>()];
				// If an alignment nests two layouts of the same type, the later one replaces the
				// earlier.
				switch (layout.Type)
				{
					case "IFCALIGNMENTHORIZONTAL":
						horizontal = [.. segments
							.Where(d => d.Type == "IFCALIGNMENTHORIZONTALSEGMENT")
							.Select(d => Horizontal(f, d, length, angle))];
						break;
					case "IFCALIGNMENTVERTICAL":
						vertical = [.. segments
							.Where(d => d.Type == "IFCALIGNMENTVERTICALSEGMENT")
							.Select(d => Vertical(d, length))];
						break;
					case "IFCALIGNMENTCANT":
						// The layout's last attribute is scaled as a length and stored with the
						// segments.
						cant = new CantLayer(
							Num(layout[layout.Args.Count - 1]) * length,
							[.. segments
								.Where(d => d.Type == "IFCALIGNMENTCANTSEGMENT")
								.Select(d => CantOf(d, length))]);
						break;
				}
			}
			// A trailing zero-length segment only closes its layout; it is dropped.
			if (horizontal.Count > 1 && horizontal[^1].Length == 0)
			{
				// The Count > 1 check keeps a lone segment even when its length is zero.
				horizontal = [.. horizontal.Take(horizontal.Count - 1)];
			}
			if (vertical != null && vertical.Count > 1 && vertical[^1].HorizontalLength == 0)
			{
				vertical.RemoveAt(vertical.Count - 1);
			}
			if (cant is { Segments: { Count: > 1 } cs } && cs[^1].HorizontalLength == 0)
			{
				cant = cant with { Segments = [.. cs.Take(cs.Count - 1)] };
			}
			list.Add(new IfcAlignmentRead(e.Id, e[2] as string, new Alignment(horizontal, vertical, cant)));
		}
		return list;
	}

	/// <summary>
	/// Scans every IFCRELNESTS and keeps those whose fifth attribute refers to id, in the order its
	/// sixth attribute lists them.
	/// </summary>
	private static List<StepEntity> Nested(StepFile f, int id)
	{
		List<StepEntity> list = [];
		foreach (StepEntity r in f.OfType("IFCRELNESTS"))
		{
			if (r[4] is StepRef { Id: var whole } && whole == id)
			{
				foreach (object p in r[5] as List<object> ?? [])
				{
					StepEntity? part = f.Get(p);
					if (part != null)
					{
						list.Add(part);
					}
				}
			}
		}
		return list;
	}

	private static double Num(object? v) => IfcModel.Num(v);
	private static double? OptNum(object? v) => v == null ? null : Num(v);

	/// <summary>
	/// A missing or short start point becomes the origin. An unknown predefined type falls back to
	/// default.
	/// </summary>
	private static HorizontalSegment Horizontal(StepFile f, StepEntity e, double u, double angle) =>
		new(
			SegmentTypes.Horizontal((e[8] as StepEnum)?.Value) ?? default,
			f.Get(e[2])?[0] is List<object> p && p.Count >= 2 ? new Vec2(Num(p[0]) * u, Num(p[1]) * u) : new Vec2(0, 0),
			Num(e[3]) * angle,
			Num(e[4]) * u,
			Num(e[5]) * u,
			Num(e[6]) * u,
			OptNum(e[7]) is { } height ? height * u : null);

	/// <summary>
	/// The fifth and sixth values are used as read, without the length unit.
	/// </summary>
	private static VerticalSegment Vertical(StepEntity e, double u) =>
		new(
			SegmentTypes.Vertical((e[8] as StepEnum)?.Value) ?? default,
			Num(e[2]) * u,
			Num(e[3]) * u,
			Num(e[4]) * u,
			Num(e[5]),
			Num(e[6]),
			OptNum(e[7]) is { } radius ? radius * u : null);

	/// <summary>
	/// An absent optional end value stays null instead of becoming zero.
	/// </summary>
	private static CantSegment CantOf(StepEntity e, double u) =>
		new(SegmentTypes.Cant((e[8] as StepEnum)?.Value) ?? default,
			Num(e[2]) * u,
			Num(e[3]) * u,
			Num(e[4]) * u,
			OptNum(e[5]) is { } endLeft ? endLeft * u : null,
			Num(e[6]) * u,
			OptNum(e[7]) is { } endRight ? endRight * u : null);
}
