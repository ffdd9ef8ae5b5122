using Zensaren.Geometry;
using Zensaren.Platform.Analysis;

namespace Zensaren.Analysis.Solver;

/// <summary>
/// The problem's second half: the panels meshed as shells, the loads mapped onto bars, nodes and
/// panels, and the bars split where other members' joints stand on them.
/// </summary>
public sealed partial class StructuralProblem
{
	/// <summary>A piece of a member: the element that carries it, and the stretch of the member's axis it covers.</summary>
	public sealed record PiecePlace(int Element, double X0, double X1);

	/// <summary>A meshed surface: its name, its element, its kind and its facing.</summary>
	public sealed record SurfaceInfo(string Name, string Source, string Kind, Vec3 Normal);

	/// <summary>What the mesher made.</summary>
	public sealed record MeshInfo(int Surfaces, int Elements, int Quads, int Triangles, int Nodes, double MeshSize);

	/// <summary>One shell element of a panel's mesh, by its index in the problem.</summary>
	public sealed record Face(int Shell);

	/// <summary>A slab as the plan it bears on.</summary>
	private sealed class Piece
	{
		public required AShell Shell;
		public required List<int> Ring, Corners;
		public required List<Vec2> Plan;
		public Vec3 Normal, Origin;
		public double Area;
		public required List<Side> Sides;
		public List<Face>? Faces;
	}

	/// <summary>A side of a piece: its start and direction in plan, its nodes by their distance along it, the bar under each stretch between them (−1 where none), and whether anything holds it.</summary>
	private sealed class Side
	{
		public Vec2 A, Dir;
		public double Length;
		public required List<(int Node, double At)> Nodes;
		public required List<int> Bars;
		public bool Supported;
		public Piece Owner = null!;
	}

	public required ISet<string> Axial { get; init; }
	public required AnalysisSettings Settings { get; init; }
	/// <summary>The members whole, as the results speak of them; each maps to the elements its pieces became.</summary>
	public List<FrameElement> Members { get; } = [];
	public List<List<PiecePlace>> PieceMap { get; } = [];
	public Dictionary<string, SurfaceInfo> Surfaces { get; } = [];
	public MeshInfo? ShellInfo { get; private set; }

	private bool[] _carrying = [];
	private readonly Dictionary<(int, int), int> _barOn = [];
	private List<Piece> _pieces = [];
	private List<Piece> _roofs = [];
	private readonly Dictionary<AShell, List<Face>> _faces = [];
	private readonly HashSet<int> _shellNodes = [];

	/// <summary>The panels the settings mesh as shells, with their material; a panel whose material
	/// has no E stays a plain slab or wall, said in the notes.</summary>
	private static Dictionary<AShell, StructuralMaterial> ShellsTaken(AnalyticalModel model, AnalysisSettings opt, Func<string?, StructuralMaterial?> mat, List<string> notes)
	{
		var taken = new Dictionary<AShell, StructuralMaterial>();
		foreach (var s in model.Shells)
		{
			if (!(s.Source.Kind == "slab" ? opt.Slabs : s.Source.Kind == "wall" && opt.Walls)) continue;
			if (mat(s.Source.MaterialId) is { E: not null } m && s.Source.Thickness > 0) taken[s] = m;
			else notes.Add($"„{s.Source.Name}” is not meshed: its material gives no E.");
		}
		return taken;
	}

	/// <summary>Meshes each panel taken: a quadrilateral as a grid of quadrilaterals, a triangle as a
	/// grid of triangles, at least <see cref="AnalysisSettings.PerSide"/> along a side and none
	/// longer than the mesh size. A panel of more corners stays unmeshed, said in the notes.</summary>
	private void MeshShells(Dictionary<AShell, StructuralMaterial> shellOf, Func<string?, StructuralMaterial?> mat)
	{
		var p = Problem;
		int quads = 0, triangles = 0;
		var at = new Dictionary<(long, long, long), int>();
		for (int i = 0; i < p.Nodes.Count; i++) at.TryAdd(Grid(p.Nodes[i]), i);
		int NodeAt(Vec3 v)
		{
			if (at.TryGetValue(Grid(v), out var n)) return n;
			// A node the mesh adds is free: the panel carries it, held where the model's own joints are.
			n = p.AddNode(v, "m" + (p.Nodes.Count + 1), null);
			at[Grid(v)] = n;
			return n;
		}
		foreach (var (s, m) in shellOf)
		{
			var corners = s.Nodes.Select(n => n.At).ToList();
			if (corners.Count is not (3 or 4)) { Notes.Add($"„{s.Source.Name}” is not meshed: only panels of three or four corners are."); continue; }
			double longest = corners.Select((c, i) => (corners[(i + 1) % corners.Count] - c).Length).Max();
			int n = Math.Max(AnalysisSettings.PerSide, (int)Math.Ceiling(longest / Settings.MeshSize - 1e-9));
			var faces = new List<Face>();
			var group = s.Source.SourceId;
			void Element(params Vec3[] points)
			{
				int[] nodes = [.. points.Select(NodeAt)];
				foreach (var k in nodes) _shellNodes.Add(k);
				p.Shells.Add(new ShellElement
				{
					Id = $"{group}/{faces.Count + 1}", Group = group, Nodes = nodes, E = m.E!.Value / 1000,
					Thickness = s.Source.Thickness, Nu = m.Poisson?.Value ?? 0.2,
				});
				faces.Add(new Face(p.Shells.Count - 1));
			}
			if (corners.Count == 4)
			{
				Vec3 Bilinear(double u, double v) =>
					corners[0] * ((1 - u) * (1 - v)) + corners[1] * (u * (1 - v)) + corners[2] * (u * v) + corners[3] * ((1 - u) * v);
				for (int i = 0; i < n; i++)
					for (int j = 0; j < n; j++)
						Element(Bilinear((double)i / n, (double)j / n), Bilinear((double)(i + 1) / n, (double)j / n),
							Bilinear((double)(i + 1) / n, (double)(j + 1) / n), Bilinear((double)i / n, (double)(j + 1) / n));
				quads += n * n;
			}
			else
			{
				Vec3 Bary(int i, int j) => corners[0] + (corners[1] - corners[0]) * ((double)i / n) + (corners[2] - corners[0]) * ((double)j / n);
				for (int i = 0; i < n; i++)
					for (int j = 0; i + j < n; j++)
					{
						Element(Bary(i, j), Bary(i + 1, j), Bary(i, j + 1));
						if (i + j + 1 < n) Element(Bary(i + 1, j), Bary(i + 1, j + 1), Bary(i, j + 1));
					}
				triangles += n * n;
			}
			_faces[s] = faces;
			var normal = VecMath.NewellNormal(corners).Normalized();
			Surfaces[group] = new SurfaceInfo(s.Source.Name, group, s.Source.Kind, normal);
		}
		if (_faces.Count > 0)
			ShellInfo = new MeshInfo(_faces.Count, p.Shells.Count, quads, triangles, _shellNodes.Count, Settings.MeshSize);
	}

	private static (long, long, long) Grid(Vec3 v) => ((long)Math.Round(v.X * 1000), (long)Math.Round(v.Y * 1000), (long)Math.Round(v.Z * 1000));

	/// <summary>The roofs whose members are bars: the analytical model holds no roof members (Structure
	/// lays columns, beams and footings), so there are none to take area loads by tributary width.</summary>
	private List<Piece> FramedRoofs() => [];

	// ── loads ───────────────────────────────────────────────────────────────

	/// <summary>The bar under a point: within <see cref="PlanReach"/> of its axis in plan and
	/// <see cref="AboveReach"/> in height, as (element, distance along it).</summary>
	private (int Element, double X)? BarUnder(Vec3 at, bool columns = true)
	{
		var p = Problem;
		(int, double, double)? best = null;
		for (int k = 0; k < p.Elements.Count; k++)
		{
			var e = p.Elements[k];
			if (!columns && Frames[k].Source.Kind == "column") continue;
			Vec3 a = p.Nodes[e.I], b = p.Nodes[e.J];
			var d = b - a;
			double len2 = Vec3.Dot(d, d);
			if (len2 < 1e-12) continue;
			double t = Math.Clamp(Vec3.Dot(at - a, d) / len2, 0, 1);
			var foot = a + d * t;
			double plan = (foot.Xy - at.Xy).Length, up = Math.Abs(foot.Z - at.Z);
			if (plan > PlanReach || up > AboveReach) continue;
			double dist = (foot - at).Length;
			if (best is null || dist < best.Value.Item3) best = (k, t, dist);
		}
		if (best is not { } found) return null;
		var el = p.Elements[found.Item1];
		double length = (p.Nodes[el.J] + el.OffJ - (p.Nodes[el.I] + el.OffI)).Length;
		return (found.Item1, found.Item2 * length);
	}

	/// <summary>The carrying node nearest a point, within the reaches.</summary>
	private int? NodeNear(Vec3 at)
	{
		int? best = null;
		double bestD = double.MaxValue;
		for (int i = 0; i < Problem.Nodes.Count; i++)
		{
			if (!_carrying[i] && !_shellNodes.Contains(i)) continue;
			var n = Problem.Nodes[i];
			double plan = (n.Xy - at.Xy).Length, d = (n - at).Length;
			if (plan <= PlanReach && Math.Abs(n.Z - at.Z) <= AboveReach && d < bestD) (best, bestD) = (i, d);
		}
		return best;
	}

	/// <summary>The slab piece a point stands on, within <see cref="AboveReach"/> of its plane.</summary>
	private Piece? PieceUnder(Vec3 at) => _pieces.FirstOrDefault(pc =>
		Polygon2.Contains(pc.Plan, at.Xy) && Math.Abs(PlaneZ(pc, at.Xy) - at.Z) <= AboveReach);

	private static double PlaneZ(Piece pc, Vec2 xy) =>
		pc.Origin.Z - (pc.Normal.X * (xy.X - pc.Origin.X) + pc.Normal.Y * (xy.Y - pc.Origin.Y)) / pc.Normal.Z;

	private void PointLoad(MappedCase mc, LoadAction a, string subject)
	{
		var at = a.Points[0];
		var f = a.Force;
		// A load on a joint goes to the joint, one along a bar onto its span, one on a slab to the
		// slab's supports.
		if (NodeNear(at) is { } node && (Problem.Nodes[node] - at).Length <= 1e-3 && OnNode(mc, node, f)) return;
		if (BarUnder(at) is { } bar) { mc.Loads.Span.Add((bar.Element, SpanLoad.Point(bar.X, f))); return; }
		if (NodeNear(at) is { } near && OnNode(mc, near, f)) return;
		if (PieceUnder(at) is { } pc) { mc.OnCorners++; Distribute(mc, pc, [(at.Xy, 1.0)], f, subject); return; }
		Unmapped(mc, f.Length, subject);
	}

	private void Curve(MappedCase mc, LoadAction a, string subject)
	{
		var p = Problem;
		for (int s = 0; s + 1 < a.Points.Count; s++)
		{
			Vec3 from = a.Points[s], to = a.Points[s + 1];
			double length = (to - from).Length;
			if (length < 1e-9) continue;
			var covered = new List<(double, double)>();
			for (int k = 0; k < p.Elements.Count; k++)
			{
				if (Frames[k].Source.Kind == "column") continue;
				var e = p.Elements[k];
				Vec3 na = p.Nodes[e.I], nb = p.Nodes[e.J];
				var d = nb - na;
				double len2 = Vec3.Dot(d, d);
				if (len2 < 1e-12) continue;
				// The load lies along the bar: both its ends within reach of the bar's line.
				bool Along(Vec3 q, out double t)
				{
					t = Vec3.Dot(q - na, d) / len2;
					var foot = na + d * t;
					return (foot.Xy - q.Xy).Length <= PlanReach && Math.Abs(foot.Z - q.Z) <= AboveReach;
				}
				if (!Along(from, out var ta) || !Along(to, out var tb)) continue;
				double lo = Math.Max(0, Math.Min(ta, tb)), hi = Math.Min(1, Math.Max(ta, tb));
				if (hi - lo < 1e-9) continue;
				double barLength = (nb + e.OffJ - (na + e.OffI)).Length;
				// The stretch on the load's own length (s from 0 to 1) that this bar takes: what no bar
				// before it took, so two bars along one line do not carry it twice.
				double sa = (ta - lo) / (ta - tb), sb = (ta - hi) / (ta - tb);
				var free = new List<(double, double)> { (Math.Min(sa, sb), Math.Max(sa, sb)) };
				foreach (var (c0, c1) in covered)
					free = [.. free.SelectMany(f => new[] { (f.Item1, Math.Min(f.Item2, c0)), (Math.Max(f.Item1, c1), f.Item2) }).Where(f => f.Item2 - f.Item1 > 1e-9)];
				foreach (var (f0, f1) in free)
				{
					covered.Add((f0, f1));
					// Back on the bar: s runs from ta to tb along it.
					double x0 = (ta + (tb - ta) * f0) * barLength, x1 = (ta + (tb - ta) * f1) * barLength;
					// The force per metre of load becomes per metre of bar: a load drawn askew keeps its total.
					double scale = length * (f1 - f0) / Math.Abs(x1 - x0);
					mc.Loads.Span.Add((k, SpanLoad.Uniform(x0, x1, a.Force * scale)));
				}
			}
			// What no bar carries goes to the slab under it, else it is left out.
			covered.Sort();
			double at = 0;
			var gaps = new List<(double, double)>();
			foreach (var (c0, c1) in covered) { if (c0 > at + 1e-9) gaps.Add((at, c0)); at = Math.Max(at, c1); }
			if (at < 1 - 1e-9) gaps.Add((at, 1));
			foreach (var (g0, g1) in gaps)
			{
				const int steps = 20;
				double piece = length * (g1 - g0) / steps;
				bool spread = false;
				for (int i = 0; i < steps; i++)
				{
					var q = from + (to - from) * (g0 + (g1 - g0) * (i + 0.5) / steps);
					if (PieceUnder(q) is { } pc) { Distribute(mc, pc, [(q.Xy, piece)], a.Force, subject); spread = true; }
					else Unmapped(mc, a.Force.Length * piece, subject);
				}
				if (spread) mc.Spread++;
			}
		}
	}

	private void Planar(MappedCase mc, LoadAction a, string subject)
	{
		var plan = a.Points.Select(q => q.Xy).ToList();
		double area = Math.Abs(Polygon2.SignedArea(plan));
		if (area < 1e-9) return;
		double z = a.Points.Average(q => q.Z);
		var onPiece = new Dictionary<Piece, List<Vec2>>();
		double left = 0;
		var cells = Cells(plan, out var cellArea);
		foreach (var c in cells)
		{
			if (PieceUnder(new Vec3(c.X, c.Y, z)) is { } pc)
			{
				if (!onPiece.TryGetValue(pc, out var list)) onPiece[pc] = list = [];
				list.Add(c);
			}
			else left += cellArea;
		}
		// The cells' sum is brought to the outline's own area, so the load's total is kept.
		double scale = cells.Count > 0 ? area / (cells.Count * cellArea) : 0;
		foreach (var (pc, list) in onPiece)
			Distribute(mc, pc, [.. list.Select(c => (c, cellArea * scale))], a.Force, subject);
		Unmapped(mc, a.Force.Length * left * scale, subject);
	}

	/// <summary>An area on a piece: its force goes to the piece's supports.</summary>
	private void AreaOnPiece(MappedCase mc, Piece pc, List<Vec2> region, Vec3 pressure, string subject)
	{
		double area = Math.Abs(Polygon2.SignedArea(region));
		var cells = Cells(region, out var cellArea).Where(c => Polygon2.Contains(pc.Plan, c)).ToList();
		if (cells.Count == 0) return;
		double scale = area / (Cells(region, out _).Count * cellArea);
		Distribute(mc, pc, [.. cells.Select(c => (c, cellArea * scale))], pressure, subject);
	}

	/// <summary>The centres of a grid's cells inside an outline, about 1600 cells over its box.</summary>
	private static List<Vec2> Cells(IReadOnlyList<Vec2> outline, out double cellArea)
	{
		double x0 = outline.Min(q => q.X), x1 = outline.Max(q => q.X), y0 = outline.Min(q => q.Y), y1 = outline.Max(q => q.Y);
		double size = Math.Max(Math.Max(x1 - x0, y1 - y0) / 40, 1e-3);
		cellArea = size * size;
		var list = new List<Vec2>();
		for (double x = x0 + size / 2; x < x1; x += size)
			for (double y = y0 + size / 2; y < y1; y += size)
				if (Polygon2.Contains(outline, new Vec2(x, y))) list.Add(new Vec2(x, y));
		return list;
	}

	/// <summary>
	/// Forces on a piece to what holds it. Each share of area goes to the nearest supported side (the
	/// 45° rule of a slab on its edges), at its foot on that side: onto the bar under that stretch as a
	/// force on its span, else shared by the stretch's two nodes. A meshed piece takes its share on its
	/// own shells instead.
	/// </summary>
	private void Distribute(MappedCase mc, Piece pc, List<(Vec2 At, double Area)> shares, Vec3 pressure, string subject)
	{
		if (pc.Faces is { Count: > 0 } faces)
		{
			// Each share goes to the element whose centre is nearest, as a pressure over that element.
			var centres = faces.Select(f => Problem.Shells[f.Shell].Nodes.Aggregate(new Vec2(0, 0), (c, n) => c + Problem.Nodes[n].Xy) / Problem.Shells[f.Shell].Count).ToList();
			var onFace = new Dictionary<int, double>();
			foreach (var (at, area) in shares)
			{
				int best = Enumerable.Range(0, faces.Count).MinBy(i => (centres[i] - at).Length);
				onFace[faces[best].Shell] = onFace.GetValueOrDefault(faces[best].Shell) + area;
			}
			foreach (var (shell, area) in onFace)
				mc.Loads.Surface.Add((shell, pressure * (area / VecMath.NewellNormal([.. Problem.Shells[shell].Nodes.Select(n => Problem.Nodes[n])]).Length)));
			return;
		}
		var sides = pc.Sides.Where(s => s.Supported).ToList();
		if (sides.Count == 0) { Unmapped(mc, pressure.Length * shares.Sum(s => s.Area), subject); return; }
		var onBars = new Dictionary<(int Bar, int Bin), (Vec3 F, double Moment)>();
		foreach (var (at, area) in shares)
		{
			var side = sides.MinBy(s => Distance(s, at))!;
			double along = Math.Clamp(Vec2.Dot(at - side.A, side.Dir), 0, side.Length);
			var f = pressure * area;
			int w = 0;
			while (w + 2 < side.Nodes.Count && side.Nodes[w + 1].At < along) w++;
			var (n0, d0) = side.Nodes[w];
			var (n1, d1) = side.Nodes[Math.Min(w + 1, side.Nodes.Count - 1)];
			int bar = w < side.Bars.Count ? side.Bars[w] : -1;
			if (bar >= 0)
			{
				var e = Problem.Elements[bar];
				Vec3 na = Problem.Nodes[e.I], nb = Problem.Nodes[e.J];
				var foot = side.A + side.Dir * along;
				double t = Math.Clamp(Vec2.Dot(foot - na.Xy, (nb - na).Xy) / (nb - na).Xy.Length / (nb - na).Xy.Length, 0, 1);
				double length = (nb + e.OffJ - (na + e.OffI)).Length;
				var key = (bar, (int)Math.Min(9, t * 10));
				var (sum, moment) = onBars.GetValueOrDefault(key);
				onBars[key] = (sum + f, moment + f.Length * t * length);
				continue;
			}
			double share = d1 - d0 > 1e-9 ? (along - d0) / (d1 - d0) : 0.5;
			if (!OnNode(mc, n0, f * (1 - share)) | !OnNode(mc, n1, f * share)) Unmapped(mc, f.Length, subject);
		}
		// Each tenth of a bar takes its shares as one force at their centre.
		foreach (var ((bar, _), (sum, moment)) in onBars)
			mc.Loads.Span.Add((bar, SpanLoad.Point(sum.Length > 0 ? moment / sum.Length : 0, sum)));
	}

	private static double Distance(Side s, Vec2 p)
	{
		double t = Math.Clamp(Vec2.Dot(p - s.A, s.Dir), 0, s.Length);
		return (s.A + s.Dir * t - p).Length;
	}

	// ── bars split at the joints on them ────────────────────────────────────

	/// <summary>Splits each bar where another member's joint or a shell's node stands on its span,
	/// after the loads are placed: each load goes to the piece it falls on, and the member keeps the
	/// list of its pieces for the results.</summary>
	private void SplitBars()
	{
		var p = Problem;
		var carrying = new HashSet<int>(_shellNodes);
		foreach (var e in p.Elements) { carrying.Add(e.I); carrying.Add(e.J); }
		var old = p.Elements.ToList();
		var loads = p.Cases.Count > 0 ? p.Cases : Cases.Select(c => c.Loads).ToList();
		var moved = loads.Select(c => c.Span.ToList()).ToList();
		foreach (var c in loads) c.Span.Clear();
		p.Elements.Clear();
		PieceMap.Clear();
		var newIndex = new List<List<(int Element, double X0, double X1)>>();
		for (int k = 0; k < old.Count; k++)
		{
			var e = old[k];
			Vec3 a = p.Nodes[e.I], b = p.Nodes[e.J];
			var d = b - a;
			double len2 = Vec3.Dot(d, d);
			double length = (b + e.OffJ - (a + e.OffI)).Length;
			var cuts = carrying.Where(n => n != e.I && n != e.J && len2 > 1e-12)
				.Select(n => (Node: n, T: Vec3.Dot(p.Nodes[n] - a, d) / len2))
				.Where(x => x.T > 1e-6 && x.T < 1 - 1e-6 && (a + d * x.T - p.Nodes[x.Node]).Length < 1e-3)
				.OrderBy(x => x.T).ToList();
			if (cuts.Count == 0)
			{
				p.Elements.Add(e);
				PieceMap.Add([new(p.Elements.Count - 1, 0, double.NaN)]);
				newIndex.Add([(p.Elements.Count - 1, 0, length)]);
				continue;
			}
			e.Prepare(p.Nodes);
			var ends = new List<(int Node, double T)> { (e.I, 0) };
			ends.AddRange(cuts);
			ends.Add((e.J, 1));
			var places = new List<PiecePlace>();
			var index = new List<(int, double, double)>();
			for (int i = 0; i + 1 < ends.Count; i++)
			{
				double t0 = ends[i].T, t1 = ends[i + 1].T;
				p.Elements.Add(new FrameElement
				{
					Id = $"{e.Id}#{i + 1}", Name = e.Name, SourceId = e.SourceId, I = ends[i].Node, J = ends[i + 1].Node,
					OffI = e.OffI + (e.OffJ - e.OffI) * t0, OffJ = e.OffI + (e.OffJ - e.OffI) * t1, Local2 = e.Local2,
					E = e.E, G = e.G, A = e.A, I22 = e.I22, I33 = e.I33, Jt = e.Jt, As2 = e.As2, As3 = e.As3,
					ReleaseI = i == 0 ? e.ReleaseI : new bool[6], ReleaseJ = i + 2 == ends.Count ? e.ReleaseJ : new bool[6],
				});
				places.Add(new(p.Elements.Count - 1, t0 * length, t1 * length));
				index.Add((p.Elements.Count - 1, t0 * length, t1 * length));
			}
			PieceMap.Add(places);
			newIndex.Add(index);
		}
		for (int c = 0; c < loads.Count; c++)
			foreach (var (k, load) in moved[c])
				foreach (var (element, x0, x1) in newIndex[k])
				{
					bool last = element == newIndex[k][^1].Element;
					if (load.Concentrated)
					{
						if (load.A >= x0 && (load.A < x1 || last)) loads[c].Span.Add((element, load with { A = load.A - x0, B = load.B - x0 }));
						if (load.A >= x0 && (load.A < x1 || last)) break;
					}
					else if (Math.Min(load.B, x1) - Math.Max(load.A, x0) > 1e-12)
						loads[c].Span.Add((element, SpanLoad.Uniform(Math.Max(load.A, x0) - x0, Math.Min(load.B, x1) - x0, load.W)));
				}
	}
}
