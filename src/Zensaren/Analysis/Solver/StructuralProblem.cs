using Zensaren.Geometry;
using Zensaren.Platform.Analysis;

namespace Zensaren.Analysis.Solver;

/// <summary>
/// The frame problem settled from the analytical model before anything is solved: the nodes with their
/// supports, one element per bar with its section, material and end releases, and the loads of every case
/// mapped onto the nodes, the spans and the shells.
/// </summary>
public sealed partial class StructuralProblem
{
	/// <summary>How close a node stands to a bar for a load placed on the bar to follow it to its ends — 30 cm.</summary>
	public const double PlanReach = 0.3;

	/// <summary>Plan influence of a beam = the coverage of the elevation above, half a bay on either side — 1 m.</summary>
	public const double DepthReach = 1.0;

	/// <summary>Reach above the deck for a load on a linear action or a node — 30 cm.</summary>
	public const double AboveReach = 0.3;

	/// <summary>Reach for a surface load on a beam, the same as for the perimeter points — 0.75 m.</summary>
	public const double FacadeReach = 0.75;

	private const double FaceReach = 1e-6;

	public required FrameProblem Problem { get; init; }
	public required AnalyticalModel Model { get; init; }
	public required List<AFrame> Frames { get; init; }
	public required Dictionary<ANode, int> NodeIndex { get; init; }
	public required List<RefusedBar> Refused { get; init; }
	public required List<MappedCase> Cases { get; init; }
	public required List<string> Notes { get; init; }
	public required Dictionary<AFrame, EndReleases> Releases { get; init; }

	public static StructuralProblem Build(Model.IModelView m, LoadsReport rep)
	{
		var model   = rep.Model;
		var notes   = new List<string>();
		var opt     = AnalysisSettings.Of(m);
		var problem = new FrameProblem();
		var index   = new Dictionary<ANode, int>();
		// Every material a bar or a panel names, with its values from the project or its name.
		var materials = model.Frames.Select(f => f.Source.MaterialId).Concat(model.Shells.Select(s => s.Source.MaterialId))
			.OfType<string>().Distinct().Select(id => m.Get(id)).OfType<Model.Entity>().ToDictionary(e => e.Id, e => StructuralMaterials.Of(m, e));
		StructuralMaterial? Mat(string? id) => id is not null && materials.TryGetValue(id, out var x) ? x : null;

		// The panels stand in for the nodes they hold, and a node of a panel is held in its plane.
		var shellOf = ShellsTaken(model, opt, Mat, notes);
		// Only slabs and walls count here, so a node of another kind of panel keeps its own
		// restraints.
		var onShells = model.Shells.Where(s => s.Source.Kind is "slab" or "wall").SelectMany(s => s.Nodes).ToHashSet();
		foreach (var n in model.Nodes)
		{
			var sup = n.Restraints is { Length: 6 } r ? r.ToArray() : null;
			// Slab and wall nodes are fixed in the three translations, not the rotations; a node's
			// own six-entry restraints are copied so this never writes into the model's array, and
			// any other length counts as unrestrained.
			if (onShells.Contains(n)) { sup ??= new bool[6]; sup[0] = sup[1] = sup[2] = true; }
			index[n] = problem.AddNode(n.At, n.Id, sup);
		}

		var releases = FrameReleases.Of(model, m);
		var density = new LoadsReport.Densities(m);
		var refused = new List<RefusedBar>();
		var kept    = new List<AFrame>();
		var noPoisson = new HashSet<string>();
		var ortho   = new HashSet<string>();
		var selfWeight = new List<(int Element, double Kn)>();
		var sheetNodes = shellOf.Keys.Where(s => s.Source.Kind == "slab").SelectMany(s => s.Nodes).ToHashSet();
		int offsetBars = 0, beamsUnderShells = 0;
		var noShear = new HashSet<string>();

		// One element per attached segment: the stored bars are what the model is drawn as, and what the view model
		// and the closing check already count.
		foreach (var f in model.Frames)
		{
			var sec = SectionProperties.Of(f.Source.Section.Shape);
			// A NaN or zero area fails this test as well as a negative one, so the bar is refused
			// rather than giving a singular stiffness.
			if (sec is null || !(sec.Area > 0))
			{
				refused.Add(new RefusedBar(f, "its section „" + f.Source.Section.Name + "” gives no properties"));
				continue;
			}
			var mat = Mat(f.Source.MaterialId);
			double? e = mat?.E?.Value;
			if (e is null)
			{
				refused.Add(new RefusedBar(f, f.Source.MaterialId is null ? "its type names no material" : "its material „" + (mat?.Name ?? f.Source.MaterialId) + "” has no E"));
				continue;
			}
			// G from E and ν; timber without ν takes G = E0,mean / 16 as EN 338's tables give it; anything else
			// falls back on ν = 0.3, named in the notes.
			double g;
			// Isotropic G = E / (2(1 + ν)); with ν = 0.3 the divisor is 2.6, the same as the last
			// branch below.
			if (mat?.Poisson?.Value is { } nu0) g = e.Value / (2 * (1 + nu0));
			else if (mat!.Kind == "timber") { g = e.Value / 16; ortho.Add(mat.Name); }
			else { g = e.Value / 2.6; noPoisson.Add(mat.Name); }

			// The local axes: the bar's axis between its offset ends, the reference direction turned by the bar's
			// rotation, and by the section's principal angle where the section has one.
			var axis = (f.J.At + f.OffJ - (f.I.At + f.OffI)).Normalized();
			var rot  = f.RotationDeg;
			// The principal angle turns the local axes against the bar's rotation, with the sign
			// flipped for a mirrored section.
			if (sec?.Geometric is not null && Math.Abs(sec.PrincipalDeg) > 1e-9)
				rot = AnalyticalModel.Normalize(rot + (f.Source.Mirrored ? sec.PrincipalDeg : -sec.PrincipalDeg));
			var reference = AnalyticalModel.Reference(axis);
			var angle = rot * Math.PI / 180;
			// Local 2 is the reference direction rotated about the bar axis; at 90° it becomes
			// axis × reference.
			var local2 = (reference * Math.Cos(angle) + Vec3.Cross(axis, reference) * Math.Sin(angle)).Normalized();
			var off = AnalyticalModel.CentroidOffset(f, sec!);
			if (off.Length > 1e-9) offsetBars++;
			// Shear areas count only as a pair; with either one missing both are zero and the
			// element stays Euler–Bernoulli.
			var shearAreas = sec!.Av2 is { } a2 && sec.Av3 is { } a3 ? (a2, a3) : (0.0, 0.0);
			if (sec.Av2 is null || sec.Av3 is null) noShear.Add(f.Source.Section.Name);
			var rel = releases.GetValueOrDefault(f);
			// A beam under a slab meshed as a shell hangs from the slab's nodes by its vertical offset.
			var foot = Math.Abs(f.OffsetZ) > 1e-9 && sheetNodes.Contains(f.I) && sheetNodes.Contains(f.J) ? new Vec3(0, 0, f.OffsetZ) : Vec3.Zero;
			if (foot.Length > 0) beamsUnderShells++;
			var element = new FrameElement
			{
				Id = f.Id, Name = f.Source.Name, SourceId = f.Source.SourceId,
				I = index[f.I], J = index[f.J],
				OffI = f.OffI + off + foot, OffJ = f.OffJ + off + foot, Local2 = local2,
				E = e.Value / 1000, G = g / 1000,
				A = sec.Area, I22 = sec.I22, I33 = sec.I33, Jt = sec.J, As2 = shearAreas.Item1, As3 = shearAreas.Item2,
				ReleaseI = rel?.I ?? new bool[6], ReleaseJ = rel?.J ?? new bool[6],
			};
			problem.Elements.Add(element);
			kept.Add(f);
			if (density.Of(f.Source.MaterialId) is { } rho)
				selfWeight.Add((problem.Elements.Count - 1, rho * 9.80665 * sec.Area / 1e3));
		}
		if (refused.Count > 0)
			notes.Add($"{refused.Count} bar{(refused.Count == 1 ? " is" : "s are")} refused, the analysis does not start: " + string.Join("; ", refused.Take(8).Select(r => $"{r.Frame.Source.Name}: {r.Reason}")) + (refused.Count > 8 ? "…" : "") + ".");
		if (ortho.Count > 0) notes.Add("Timber (" + string.Join(", ", ortho) + "): G = E0,mean / 16, as EN 338's tables give it (no Poisson ratio for an orthotropic material).");
		if (beamsUnderShells > 0) notes.Add($"{beamsUnderShells} beam piece{(beamsUnderShells == 1 ? "" : "s")} under a slab analysed as a shell: on the slab's nodes, {(beamsUnderShells == 1 ? "its" : "their")} own axis below by rigid arms (the slab and the beam work as a T).");
		if (offsetBars > 0)
			notes.Add($"{offsetBars} bar{(offsetBars == 1 ? "" : "s")} of an unsymmetric section (a T, a channel, an angle): {(offsetBars == 1 ? "its" : "their")} axis through the centroid, joined to the box centre's nodes by rigid arms.");
		if (noShear.Count > 0) notes.Add("No shear area for " + string.Join(", ", noShear.Take(6)) + (noShear.Count > 6 ? "…" : "") + ": Euler–Bernoulli there (shear deformation left out).");
		if (noPoisson.Count > 0) notes.Add("No Poisson ratio for " + string.Join(", ", noPoisson) + ": ν = 0.3 assumed for G.");

		var sp = new StructuralProblem
		{
			Problem = problem, Model = model, Frames = kept, NodeIndex = index, Refused = refused, Cases = new(),
			Notes = notes, Releases = releases, Axial = FrameReleases.AxialMembers(model, m), Settings = opt,
		};
		if (sp.Axial.Count > 0)
			notes.Add($"{sp.Axial.Count} rod{(sp.Axial.Count == 1 ? " or tie works" : "s or ties work")} axially: pinned at {(sp.Axial.Count == 1 ? "its" : "their")} own ends, {(sp.Axial.Count == 1 ? "its" : "their")} weight carried to them (no bending under it); analysisAxial on an element changes it.");
		// one piece to each element
		sp.Members.AddRange(problem.Elements);
		// Each element starts as one whole piece at its own index; NaN is the position value of
		// that single piece.
		for (int i = 0; i < problem.Elements.Count; i++) sp.PieceMap.Add([new(i, 0, double.NaN)]);
		// A building with refused bars solves nothing — the panels are not meshed either.
		if (refused.Count > 0) return sp;
		// Meshing comes before MapLoads because the load mapping reads the shell faces and the
		// held nodes it sets up.
		sp.MeshShells(shellOf, Mat);
		sp.MapLoads(m, rep, density, selfWeight);
		// Bars are split only after the loads are mapped, so the loads are placed on whole
		// elements first.
		sp.SplitBars();
		return sp;
	}

	private void MapLoads(Model.IModelView m, LoadsReport rep, LoadsReport.Densities densities, List<(int Element, double Kn)> selfWeight)
	{
		var p = Problem;
		_carrying = new bool[p.Nodes.Count];
		// A node carries load only if an element, a support holding or a shell stands on it;
		// OnNode refuses all other nodes.
		foreach (var e in p.Elements) { _carrying[e.I] = true; _carrying[e.J] = true; }
		for (int i = 0; i < p.Nodes.Count; i++)
			if (p.Held[i] != null) _carrying[i] = true; // a panel's node stands in for what it holds
		for (int i = 0; i < p.Elements.Count; i++)
		{
			var key = Key(p.Elements[i].I, p.Elements[i].J);
			// Columns never enter the side dictionary, so a slab edge over a column counts as a
			// beam only where a beam joins the two nodes; where two bars share the same pair of
			// nodes, the first one wins.
			if (!_barOn.ContainsKey(key) && !Frames[i].Source.Kind.Equals("column"))
				_barOn[key] = i;
		}
		_pieces = Model.Shells.Where(s => s.Source.Kind == "slab").Select(MakePiece).OfType<Piece>().ToList();
		_roofs = FramedRoofs();
		var actions = AnalysisModule.Actions(m, rep);
		var gravity = rep.SelfWeightCase;

		foreach (var c in rep.Cases)
		{
			var mc = new MappedCase(new CaseLoads(c.Id)) { Snow = c.ActionSource == "SNOW_S" || c.Category == "snow" };
			Cases.Add(mc);

			if (c.Id == gravity?.Id)
			{
				// The self-weight case: bars, slabs and walls weigh their own mass, straight down.
				var g = new Vec3(0, 0, -1);
				var kn = new Dictionary<string, double>();
				foreach (var (i, wkn) in selfWeight)
				{
					var f = Frames[i];
					var d = f.J.At + f.OffJ - (f.I.At + f.OffI);
					var length = d.Length;
					// An axial rod's weight is summed over all its pieces and then split half to
					// each outer end, so the rod takes no bending from it.
					if (Axial.Contains(f.Source.SourceId)) kn[f.Source.SourceId] = kn.GetValueOrDefault(f.Source.SourceId) + wkn * length;
					else mc.Loads.Span.Add((i, SpanLoad.Uniform(0, length, g * wkn)));
				}
				foreach (var (id, total) in kn)
				{
					// The pieces are put in order by Piece so that [0].I and [^1].J are the rod's
					// outer ends.
					var pieces = Frames.Where(f => f.Source.SourceId == id).OrderBy(f => f.Piece).ToList();
					mc.Loads.AddNodal(NodeIndex[pieces[0].I], g * (total / 2));
					mc.Loads.AddNodal(NodeIndex[pieces[^1].J], g * (total / 2));
				}
				foreach (var pc in _pieces)
				{
					if (densities.Of(pc.Shell.Source.MaterialId) is not { } rho) continue;
					// Weight per square metre = thickness · ρ · g / 1000; for example 0.2 m of
					// 2500 kg/m³ gives about 4.9 kN/m².
					var perM2 = pc.Shell.Source.Thickness * rho * 9.80665 / 1e3;
					if (pc.Faces is { } faces) { foreach (var face in faces) mc.Loads.Surface.Add((face.Shell, g * perM2)); continue; }
					// On a sloped slab the weight is spread over the plan area, so it is divided
					// by |nz|. At 30° this is about 1.155 times the weight per square metre of
					// surface.
					var slope = Math.Abs(pc.Normal.Z) > 1e-9 ? 1 / Math.Abs(pc.Normal.Z) : 1;
					AreaOnPiece(mc, pc, new(pc.Plan), g * (perM2 * slope), pc.Shell.Source.SourceId);
				}
				// Whole walls weigh their own mass, the same way.
				foreach (var w in Model.Shells.Where(s => s.Source.Kind == "wall"))
					if (densities.Of(w.Source.MaterialId) is { } rho)
					{
						var perM2 = w.Source.Thickness * rho * 9.80665 / 1e3;
						if (_faces.TryGetValue(w, out var faces)) { foreach (var fc in faces) mc.Loads.Surface.Add((fc.Shell, g * perM2)); continue; }
						// A wall with no mesh faces only adds its weight to a total: the Newell
						// normal's length is taken as the wall's area, and nothing is placed on
						// the nodes.
						mc.WallsOwn += VecMath.NewellNormal(w.Nodes.Select(n => n.At).ToList()).Length * perM2;
					}
			}
			foreach (var a in actions.Where(a => a.CaseId == c.Id))
			{
				// A derived action is reported under the action it came from, when that one is
				// known.
				var subject = a.Derived ? a.SourceId ?? a.Id : a.Id;
				switch (a.Kind)
				{
					// A planar load needs at least three points and a curve at least two; fewer
					// are skipped without a note.
					case "planar":   if (a.Points.Count >= 3) Planar(mc, a, subject); break;
					case "curve":    if (a.Points.Count >= 2) Curve(mc, a, subject); break;
					case "point":    PointLoad(mc, a, subject); break;
				}
			}
		}
	}

	/// <summary>A pair of nodes as a key into the pieces' side dictionary, smaller one first so both walks agree.</summary>
	private static (int, int) Key(int a, int b) => a < b ? (a, b) : (b, a);

	// ── piece metering ──────────────────────────────────────────────────────

	/// <summary>A slab as the plan it bears on: its corners, its sides with the bars along them, and whether each side is supported.</summary>
	private Piece? MakePiece(AShell s)
	{
		var ring = s.Nodes.Select(n => NodeIndex[n]).ToList();
		var pts = s.Nodes.Select(n => n.At).ToList();
		var normal = VecMath.NewellNormal(pts);
		// Vertical or degenerate slabs have no plan to bear on, so they make no piece.
		if (normal.Length < 1e-12 || Math.Abs(normal.Normalized().Z) < FaceReach) return null;
		normal = normal.Normalized();

		var plan = pts.Select(q => q.Xy).ToList();
		// The plan is made counter-clockwise, and the ring and points are reversed with it so the
		// indices stay matched.
		if (Polygon2.SignedArea(plan) < 0) { plan.Reverse(); ring.Reverse(); pts.Reverse(); }
		if (Polygon2.SignedArea(plan) < 1e-9) return null;

		var n = plan.Count;
		var keep = new List<int>();
		for (int i = 0; i < n; i++)
		{
			var a = plan[(i + n - 1) % n]; var b = plan[i]; var c = plan[(i + 1) % n];
			var inDir = (b - a).Normalized(); var outDir = (c - b).Normalized();
			// Corners that are collinear, within a cross product of 1e-4, are dropped; a full
			// reversal of direction is kept.
			if (Math.Abs(Vec2.Cross(inDir, outDir)) > 1e-4 || Vec2.Dot(inDir, outDir) < 0) keep.Add(i);
		}
		if (keep.Count < 3) return null;

		var sides = new List<Side>();
		for (int k = 0; k < keep.Count; k++)
		{
			int i = keep[k], j = keep[(k + 1) % keep.Count];
			var a = plan[i]; var b = plan[j];
			var length = (b - a).Length;
			var dir = (b - a).Normalized();
			var sideNodes = new List<(int, double)>();
			for (int w = i; ; w = (w + 1) % n)
			{
				// Each node's distance along the side is clamped into [0, length], so nodes
				// between the corners fall inside the side.
				sideNodes.Add((ring[w], Math.Clamp(Vec2.Dot(plan[w] - a, dir), 0, length)));
				if (w == j) break;
			}
			var bars = new List<int>();
			var tied = false;
			for (int w = 0; w + 1 < sideNodes.Count; w++)
			{
				int q = _barOn.TryGetValue(Key(sideNodes[w].Item1, sideNodes[w + 1].Item1), out var bar) ? bar : -1;
				bars.Add(q);
				// A segment counts as supported if it has a bar, if both of its nodes are held, or
				// if both are shell nodes.
				if (q >= 0 || Problem.Held[sideNodes[w].Item1] != null && Problem.Held[sideNodes[w + 1].Item1] != null || _shellNodes.Contains(sideNodes[w].Item1) && _shellNodes.Contains(sideNodes[w + 1].Item1)) tied = true;
			}
			sides.Add(new Side { A = a, Dir = dir, Length = length, Nodes = sideNodes, Bars = bars, Supported = tied });
		}

		var piece = new Piece
		{
			Shell = s, Ring = ring, Plan = keep.Select(i => plan[i]).ToList(), Corners = keep.Select(i => ring[i]).ToList(),
			Normal = normal, Origin = pts[0],
			Area = Polygon2.SignedArea(keep.Select(i => plan[i]).ToList()), Sides = sides,
			Faces = _faces.TryGetValue(s, out var faces) ? faces : null,
		};
		foreach (var side in sides) side.Owner = piece;
		return piece;
	}

	/// <summary>Whether a node carries what lies on it — a support, a bar or a shell stands there — and if so, the load goes on it.</summary>
	private bool OnNode(MappedCase mc, int node, Vec3 f)
	{
		if (!_carrying[node] && !_shellNodes.Contains(node)) return false;
		mc.Loads.AddNodal(node, f);
		return true;
	}

	/// <summary>A load that goes through unmapped: counted and sayable, not silence.</summary>
	private void Unmapped(MappedCase mc, double kn, string source) { if (kn <= 1e-9) return; mc.Unmapped += kn; if (!mc.UnmappedSources.Contains(source)) mc.UnmappedLoads++; mc.UnmappedSources.Add(source); }
}
