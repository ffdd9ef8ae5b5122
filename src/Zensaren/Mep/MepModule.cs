/*
 * Registers the MEP module with the host registry in one Register call. It declares element
 * classes for nodes and runs, with their geometry and quantity callbacks, and registers services,
 * schedules, JSON catalogs, commands and queries. A class listed by both Nodes and Runs is
 * described once, with the fields of both merged. Commands hand model edits to Nodes, Runs,
 * Systems and Layout. Queries read systems, nodes, ports and run ends back out as JSON arrays.
 */
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Drawing.Views;
using static Zensaren.Drawing.Views.Generator;

namespace Zensaren.Mep;

public sealed class MepModule : IZensarenModule
{
	public string Id => "mep";
	public string Name => "MEP";

	public void Register(IModuleRegistry r)
	{
		Systems.Register(r);
		Runs.Register(r);

		// Union drops duplicates, so a class named by both Nodes and Runs gets a single class
		// descriptor and a single pair of callbacks.
		foreach (var c in Nodes.Classes.Union(Runs.Classes))
		{
			bool isNode = Array.Exists(Nodes.Classes, x => x == c);
			bool isRun = Array.Exists(Runs.Classes, x => x == c);
			// Node fields come before run fields, so when both define the same key, GroupBy
			// followed by First keeps the node's descriptor.
			var fields = (isNode ? Nodes.Fields : System.Array.Empty<FieldDescriptor>())
				.Concat(isRun ? Runs.Fields : System.Array.Empty<FieldDescriptor>())
				.GroupBy(f => f.Key).Select(g => g.First()).ToList();
			// A class that is in both lists takes the run label and the run colour; otherwise it
			// takes the node label and colour.
			r.Class(new ClassDescriptor(c, isRun ? Runs.Label(c) : Nodes.Label(c),
				fields, isRun ? "#c0392b" : "#8a8f98", "element"));
			// The callbacks test each element when they are called, not its class, and the run
			// test comes first. An element that is neither a run nor a node gets null geometry,
			// and every non-run element goes to Nodes.Quantities.
			r.Geometry(c, (e, m, _) => Runs.IsRun(e) ? Runs.Geometry(e, m) : Nodes.IsNode(e) ? Nodes.Geometry(e, m) : null);
			r.Quantities(c, (e, g, m) => Runs.IsRun(e) ? Runs.Quantities(e, g, m) : Nodes.Quantities(e, g, m));
		}

		// The same MepPlacement instance is registered for both the placement and the update
		// service.
		var placement = new MepPlacement();
		r.Service<IElementPlacement>(placement);
		r.Service<IElementUpdate>(placement);
		RegisterLayout(r);
		r.Service<IIfcNetwork>(new MepNetwork());
		r.Service<IPolylinePieces>(new RunPieces());
		foreach (var runClass in Runs.Classes) r.Cutter(runClass, 70);
		r.Service<IProvisionOpenings>(new MepProvisions());
		r.Service<IScheduleSource>(new MepEquipmentSchedule());
		MepEquipmentSchedule.RegisterTemplate(r);
		r.Service<IScheduleSource>(new MepRunSchedule());
		r.Service<IScheduleSource>(new GasSchedule());
		r.Service<IScheduleSource>(new FireSchedule());
		GasSupply.Register(r);
		CableCarriers.Register(r);
		Fans.ExhaustFans.Register(r);
		// Every node and run class is added to SymbolicInPlan.
		foreach (var c in Nodes.Classes.Concat(Runs.Classes)) SymbolicInPlan.Add(c);

		// A role's "services" entry is the distinct set of its ports' services, and each port's
		// flow is written as its lower-cased enum name.
		r.Catalog("roles", new JsonArray(Roles.All.Select(x => (JsonNode)new JsonObject
		{
			["id"] = x.Id, ["label"] = x.Label, ["ifcClass"] = x.IfcClass, ["kind"] = x.Kind, ["symbol"] = x.Symbol,
			["services"] = new JsonArray(x.Ports.Select(p => p.Service).Distinct().Select(s => (JsonNode)s).ToArray()),
			["ports"] = new JsonArray(x.Ports.Select(p => (JsonNode)new JsonObject
			{
				["key"] = p.Key, ["service"] = p.Service, ["flow"] = p.Flow.ToString().ToLowerInvariant(),
				["pair"] = p.Pair
			}).ToArray()),
			["size"] = new JsonArray(x.Size.X, x.Size.Y, x.Size.Z),
			["elevation"] = x.Elevation,
			["duty"] = x.Duty,
			["dutyUnit"] = x.DutyUnit,
			["endpointFor"] = x.EndpointFor,
			["consumption"] = x.Consumption,
			["flue"] = x.Flue,
			["chain"] = x.Chain,
			["coverage"] = x.Coverage,
			["hoseLength"] = x.HoseLength,
			["jetLength"] = x.JetLength,
		}).ToArray()));
		r.Catalog("services", new JsonArray(Services.All.Select(s => (JsonNode)new JsonObject
		{
			["id"] = s,
			["label"] = Services.Label(s),
			["defaults"] = SystemDefaults.For(s).ToJson(),
		}).ToArray()));
		r.Catalog("materials", new JsonArray(RunMaterials.All.Select(x => (JsonNode)new JsonObject
		{
			["id"] = x.Id, ["label"] = x.Label,
			["services"] = new JsonArray(x.Services.Select(s => (JsonNode)s).ToArray()),
			["aliases"] = new JsonArray((x.Aliases ?? System.Array.Empty<string>()).Select(a => (JsonNode)a).ToArray()),
		}).ToArray()));

		r.Command("placeNode", "Place", (ctx, a) =>
		{
			var system = Systems.Require(ctx.Model, (string?)a["systemId"]);
			var role = Roles.Require((string?)a["role"]);
			// A given storeyId must resolve to an IfcBuildingStorey. Without one, the first storey
			// is used, and a project with no storeys fails the command.
			var storey = (string?)a["storeyId"] is { } sid
				? Spatial.Require(ctx.Model, sid, "IfcBuildingStorey")
				: Spatial.Storeys(ctx.Model).FirstOrDefault()
					?? throw new CommandException("The project has no storey.");
			var node = Nodes.Place(ctx, system, role, storey.Id, a);

			// Auto-connect happens only when "connect" is the JSON boolean true, the role counts
			// as an endpoint for the system's service, and no onRunId is given. The returned runId
			// is null when Connect returns null.
			if (a["connect"] is JsonValue cv && cv.TryGetValue<bool>(out bool cc) && cc
				&& role.KindIn(Systems.Service(system)) == "endpoint" && (string?)a["onRunId"] is null)
			{
				var connected = Layout.Connect(ctx, ctx.Model.Get(system.Id), ctx.Model.Get(node.Id));
				return new JsonObject { ["id"] = node.Id, ["runId"] = connected?.Id };
			}

			// Placing onto a run requires that the id exists, that it is a run and that the role
			// is inline. The run is then split at the new node.
			if ((string?)a["onRunId"] is { } runId)
			{
				var onto = ctx.Model.Get(runId) ?? throw new CommandException("There is no such run.");
				if (!Runs.IsRun(onto)) throw new CommandException("Not a run.");
				if (!role.IsInline) throw new CommandException("A " + role.Label.ToLowerInvariant() + " does not sit on a run.");
				Runs.SplitAt(ctx, onto, ctx.Model.Get(node.Id));
			}
			return new JsonObject { ["id"] = node.Id };
		});

		r.Query("network", (q, a) =>
		{
			var m = q.Model;
			// Without a systemId, every system in the model is listed.
			var systems = ((string?)a["systemId"]) is { } sid
				? new List<Entity> { Systems.Require(m, sid) }
				: Systems.All(m).ToList();
			return new JsonArray(systems.Select(s => (JsonNode)new JsonObject
			{
				["id"] = s.Id, ["name"] = s.Name, ["service"] = Systems.Service(s), ["defaults"] = Systems.Of(s).ToJson(),
				["nodes"] = new JsonArray(Nodes.Of(m, s.Id).Select(n => (JsonNode)new JsonObject
				{
					["id"] = n.Id, ["name"] = n.Name, ["role"] = n.Str("role"), ["storeyId"] = Spatial.StoreyOf(m, n.Id)?.Id,
					["ports"] = new JsonArray(Nodes.Ports(m, n).Select(p => (JsonNode)new JsonObject
					{
						["key"] = p.Port.Key, ["service"] = p.Port.Service,
						["flow"] = p.Port.Flow.ToString().ToLowerInvariant(),
						["at"] = new JsonArray(p.At.X, p.At.Y, p.At.Z),
						["taken"] = Runs.PortTaken(m, n, p.Port.Key),
					}).ToArray()),
				}).ToArray()),
				["runs"] = new JsonArray(Runs.Of(m, s.Id).Select(r => (JsonNode)new JsonObject
				{
					["id"] = r.Id, ["name"] = r.Name, ["storeyId"] = Spatial.StoreyOf(m, r.Id)?.Id,
					["points"] = Runs.J(Runs.Points(r)),
					["start"] = End(Runs.EndOf(m, r, "start")),
					["end"] = End(Runs.EndOf(m, r, "end")),
				}).ToArray()),
			}).ToArray());
		});

		// every port not taken and every run end left open -
		// where the wizard offers to continue a run.
		r.Query("openPorts", (q, a) =>
		{
			var m = q.Model;
			var systems = ((string?)a["systemId"]) is { } sid
				? new List<Entity> { Systems.Require(m, sid) }
				: Systems.All(m).ToList();
			var result = new JsonArray();
			foreach (var s in systems)
			{
				var service = Systems.Service(s);
				foreach (var n in Nodes.Of(m, s.Id))
				{
					// one pipe meets a node once, whatever the node calls
					// its sockets - so only the first of a pair counts.
					var paired = new HashSet<string>();
					foreach (var p in Nodes.Ports(m, n))
					{
						// Roles.Takes drops ports whose service does not fit this system.
						if (!Roles.Takes(p.Port, service) || paired.Contains(p.Port.Key)) continue;
						if (p.Port.Pair != null) paired.Add(p.Port.Pair);
						if (Runs.PortTaken(m, n, p.Port.Key)) continue;
						result.Add((JsonNode)new JsonObject
						{
							["kind"] = "port", ["id"] = n.Id, ["name"] = n.Name,
							["port"] = p.Port.Key, ["at"] = new JsonArray(p.At.X, p.At.Y, p.At.Z),
						});
					}
				}
				foreach (var r in Runs.Of(m, s.Id))
					foreach (var end in new[] { "start", "end" })
						if (Runs.EndOf(m, r, end) == null)
						{
							var pts = Runs.Points(r);
							var at = pts.Count == 0 ? default
								: end == "start" ? pts[0] : pts[^1];
							result.Add((JsonNode)new JsonObject
							{
								["kind"] = "run", ["id"] = r.Id, ["name"] = r.Name,
								["end"] = end, ["at"] = new JsonArray(at.X, at.Y)
							});
						}
			}
			return result;
		});
	}

	/// <summary>
	/// Drawing a service in plan: placing a new system, closing a fire
	/// detection loop, adding a handle to a run and counting the fittings
	/// of a system's runs.
	/// </summary>
	private static void RegisterLayout(IModuleRegistry r)
	{
		r.Command("placeSystem", "New system", (ctx, a) =>
		{
			// The service defaults to "heating", and missing x or y become 0. The optional "to"
			// point is passed on, and runId is null when Layout creates no run.
			string service = (string?)a["service"] ?? "heating";
			var storey = ((string?)a["storeyId"]) is { } sid
				? Spatial.Require(ctx.Model, sid, "IfcBuildingStorey")
				: Spatial.Storeys(ctx.Model).FirstOrDefault()
					?? throw new CommandException("The project has no storey.");
			var at = new Vec2(Json.Number(a["x"]) ?? 0, Json.Number(a["y"]) ?? 0);
			var (system, source, end, run) = Layout.PlaceSystem(
				ctx, service, storey.Id, at, (string?)a["name"], Args.TryPoint(a["to"]));
			return new JsonObject
			{
				["id"] = system.Id, ["sourceId"] = source.Id, ["endpointId"] = end.Id, ["runId"] = run?.Id,
			};
		});

		r.Catalog("templates", new JsonArray(Layout.Templates.Select(t => (JsonNode)new JsonObject
		{
			["service"] = t.Service,
			["source"] = t.Source,
			["endpoint"] = t.Endpoint,
			["endpoints"] = new JsonArray(t.Endpoints.Select(e => (JsonNode)e).ToArray()),
		}).ToArray()));

		r.Command("closeLoop", "Close the loop", (ctx, a) =>
		{
			var system = Systems.Require(ctx.Model, (string?)a["systemId"]);
			// Only fire detection systems accept this command.
			if (Systems.Service(system) != "fireAlarm")
				throw new CommandException("Only a fire detection system has a loop to close.");
			// A null result from CloseLoop becomes a command error, so the caller never gets back
			// an empty id.
			var run = Layout.CloseLoop(ctx, system) ?? throw new CommandException(
				"The loop has no open end to bring back to a panel whose return is free.");
			return new JsonObject { ["id"] = run.Id };
		});

		r.Command("addHandle", "Add handle", (ctx, a) =>
		{
			// A missing runId is looked up as an empty string, and that lookup has to fail with
			// "Which run?". On success the command returns null and no payload.
			var run = ctx.Model.Get((string?)a["runId"] ?? "") ?? throw new CommandException("Which run?");
			if (!Runs.IsRun(run)) throw new CommandException("Not a run.");
			Layout.InsertHandle(ctx, run, new Vec2(Json.Number(a["x"]) ?? 0, Json.Number(a["y"]) ?? 0));
			return null;
		});

		r.Query("fittings", (q, a) =>
		{
			var system = Systems.Require(q.Model, (string?)a["systemId"]);
			// Bends and tees are summed over every run of the system, as counted by
			// Layout.FittingsOf for each run.
			int bends = 0, tees = 0;
			foreach (var r in Runs.Of(q.Model, system.Id))
			{
				var (b, t) = Layout.FittingsOf(q.Model, r);
				bends += b; tees += t;
			}
			return new JsonObject { ["bends"] = bends, ["tees"] = tees };
		});
	}

	/// <summary>
	/// Gives null when the end is not connected. With no NodeId, the end meets another run at a
	/// station; otherwise it meets a node's port.
	/// </summary>
	private static JsonNode? End(RunEnd? e) => e == null ? null
		: e.NodeId == null ? new JsonObject { ["runId"] = e.RunId, ["station"] = e.Station }
		: new JsonObject { ["nodeId"] = e.NodeId, ["port"] = e.Port };
}
