using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// A parameter's formula. The value lives in `params` under the parameter's name; when the
/// parameter also has a `formula`, reading it evaluates the formula on this element and its type
/// instead of returning the stored value. No formula at all is the common case, and then a
/// parameter is plain storage.
public static class ParamFormulas
{
	/// The field a parameter keeps its formula under.
	public const string Key = "formula";

	/// How deep one formula may open another — `{width}` → `thickness × 2` → `{height} × 2`.
	private const int MaxDepth = 16;

	/// The formulas this thread is in the middle of evaluating: a formula that reads itself,
	/// directly or through others, is named rather than followed.
	[ThreadStatic]
	private static HashSet<string>? _busy;

	/// Is this parameter a formula, not just a value?
	public static bool IsFormula(JsonObject p) => ((string?)p[Key]) is { Length: > 0 };

	/// A formula with `{field}`s is a text template, not an expression.
	public static bool IsTemplate(string formula) => formula.Contains('{');

	/// Check a formula on entry: a bad one names itself there, not at the first read.
	public static string Check(string formula)
	{
		var f = formula.Trim();
		if (f.Length == 0) throw new CommandException("A formula cannot be empty.");
		if (f.Length > 2000) throw new CommandException("A formula is at most 2000 characters.");
		if (IsTemplate(f))
		{
			// Unclosed or stray braces do not evaluate; the rest of a label reads as text.
			var depth = 0;
			foreach (var c in f)
			{
				// Depth counts open braces; above 1 is a nested field, below 0 a closing brace
				// before its opening one. "{a}{b}" passes, "{{a}}" and "}a{" fail.
				depth += c == '{' ? 1 : c == '}' ? -1 : 0;
				if (depth is < 0 or > 1) throw new CommandException("A field's braces do not match: {field}.");
			}
			if (depth != 0) throw new CommandException("A field's brace is not closed: {field}.");
			var errors = new List<string>();
			// Every field reads as 1 here, so only the template's own formula fragments are
			// checked; the first problem found is the one reported.
			LiveText.Formulas(f, _ => XValue.Of(1), errors);
			if (errors.Count > 0) throw new CommandException(errors[0]);
			return f;
		}
		// Every name reads as 1 here: only the expression itself and its functions are checked,
		// since what a name means depends on the element it is read on.
		var err = Expr.TryEvalValue(f, _ => XValue.Of(1))
			.Error;
		if (err != null) throw new CommandException(err);
		return f;
	}

	/// A name's value on this element: a scoped name on its scope, then an alias, then the
	/// element's and its type's parameters, imported properties, numeric attributes, the values
	/// `more` supplies, text attributes, identity, derived fields and project values.
	public static XValue? Read(IModelView m, Entity e, Entity? type, Func<string, double?>? more, string name)
	{
		// A scoped name reads on its scope entity with that scope's type and no extra values; a
		// scope that resolves to nothing yields null, not a fall-through to the element.
		return ParamScopes.Split(m, e, name) is var (scope, local)
			? (scope == null
				? null
				: scope.Class == "IfcProject" && ParamScopes.ProjectFormulaValue(m, local) is { } f
					? f
					: Read(m, scope, scope.Class == "IfcProject" ? null : m.RelatingOf(scope.Id, "IfcRelDefinesByType"), null, local))
			: FieldAliases.TryResolve(m, name, s => Read(m, e, type, more, s), v => v is { Number: not null } or { Text.Length: > 0 }, out var a)
				? a
				: ReadAt(m, e, type, more, name);
	}

	private static XValue? ReadAt(IModelView m, Entity e, Entity? type, Func<string, double?>? more, string name)
	{
		// Only the part after the last dot is matched against parameter and attribute names, so
		// "Pset.Width" still finds a parameter named "Width".
		var key = TagText.Squash(name.Contains('.') ? name[(name.LastIndexOf('.') + 1)..] : name);
		foreach (var host in new[] { e, type })
			if (host?.Attrs["params"] is JsonArray ps
				&& ps.OfType<JsonObject>().FirstOrDefault(y => TagText.Squash((string?)y["name"] ?? "") == key) is { } param)
			{
				// A formula parameter reads its formula rather than its stored value.
				if (IsFormula(param)) return EvaluateValue(m, e, type, param, more).Result;
				// Stored values are tried as bool, then number, then text, so a JSON true never
				// reads as text.
				if (param["value"] is JsonValue v)
				{
					if (v.TryGetValue<bool>(out var b)) return XValue.Of(b);
					if (Json.Number(v) is { } d) return XValue.Of(d);
					if (v.TryGetValue<string>(out var t)) return XValue.Read(t);
				}
			}
		// A qualified name reads an imported property of the element, else of its type.
		if (name.Contains('.') && (TagText.ImportedNode(e, name) ?? TagText.ImportedNode(type, name)) is { } imported)
			return Imported(imported);
		// Numeric attributes, at the object, else its type.
		foreach (var host in new[] { e, type })
			if (host?.Attrs.FirstOrDefault(kv => TagText.Squash(kv.Key) == key).Value is JsonValue attr
				&& Json.Number(attr) is { } number)
				return XValue.Of(number);
		// The full name is tried first, then the squashed last part, so a set-qualified quantity
		// wins over a bare one of the same name.
		if ((more?.Invoke(name) ?? more?.Invoke(key)) is { } sq) { return XValue.Of(sq); }
		// Text attributes come after numeric attributes and supplied quantities, so a number of
		// the same name always takes precedence.
		foreach (var host in new[] { e, type })
			if (host?.Attrs.FirstOrDefault(kv => TagText.Squash(kv.Key) == key).Value is JsonValue attr
				&& attr.TryGetValue<string>(out var text))
				return XValue.Read(text);
		// The element's own identity, and its type's name.
		switch (key)
		{
			case "name": return XValue.Of(e.Name);
			case "mark": return XValue.Read(TagText.Mark(m, e));
			case "type": return XValue.Of(type?.Name ?? e.Name);
			// "IfcWall" reads as "Wall"; a class without the prefix reads as it stands.
			case "class": return XValue.Of(e.Class.StartsWith("Ifc", StringComparison.Ordinal) ? e.Class[3..] : e.Class);
		}
		if ((TagText.ImportedNode(e, name) ?? TagText.ImportedNode(type, name)) is { } g) return Imported(g);
		if (DerivedFields.Value(m, e, name) is { } derived) return XValue.Read(derived);
		// A project value is read only when a global of this squashed name exists; otherwise the
		// name is unknown and reads as null.
		return ParamScopes.Globals(m).Any(c => TagText.Squash(c.Key) == key) ? ParamScopes.ProjectFormulaValue(m, name) : null;
	}

	private static XValue Imported(JsonNode v)
	{
		// An imported property stored as an object with a "value" reads that inner value.
		if (v is JsonObject o && o["value"] is JsonValue w) v = w;
		if (v is JsonValue jv && jv.TryGetValue<bool>(out var b)) return XValue.Of(b);
		if (v is JsonValue jt && jt.TryGetValue<string>(out var t)) return XValue.Read(t);
		return Json.Number(v) is not { } d ? XValue.Of(TagText.ImportedText(v)) : XValue.Of(d);
	}

	/// One formula parameter's numeric value here; a text result is named as an error.
	public static (double? Value, string? Error) Evaluate(IModelView m, Entity e, Entity? type, JsonObject p, Func<string, double?>? more = null, int depth = 0)
	{
		var (val, err) = EvaluateValue(m, e, type, p, more);
		if (val is not XValue r) return (null, err);
		// A text result, even one that looks numeric, is reported here as an error rather than
		// parsed.
		return r.Number is not { } d ? (null, $"„{r.Text}” is a text, not a number.") : (d, null);
	}

	/// The same read with the value as it is, text or number, and the error that stopped it.
	public static (XValue? Result, string? Error) EvaluateValue(IModelView m, Entity e, Entity? type, JsonObject p, Func<string, double?>? more = null)
	{
		var f = (string?)p[Key] ?? "";
		// The key is element id, parameter set and squashed name, joined by a unit separator, so
		// the same parameter name in two sets, or on two elements, is tracked apart.
		var key = $"{e.Id}\u001F{Params.SetOf(p)}\u001F{TagText.Squash((string?)p["name"] ?? "")}";
		// The set is per thread, so concurrent queries on different threads never see each other's
		// open formulas.
		_busy ??= new HashSet<string>();
		// The guard fails on either of two limits: more than MaxDepth formulas already open on
		// this thread, or this same element, set and name already open, which is a cycle. Both
		// report as a self-read.
		if (_busy.Count >= MaxDepth || !_busy.Add(key))
			return (null, $"„{(string?)p["name"]}” reads itself, through other formulas.");
		try
		{
			// A text formula is words, not arithmetic: its `{field}` fields read and splice.
			if (IsTemplate(f))
				return (XValue.Of(TagText.Fill(f, m, e, null, DraftingResources.Book(m).Units, more)), null);
			return Expr.TryEvalValue(f, n => Read(m, e, type, more, n));
		}
		finally
		{
			// Removing in finally keeps the busy set balanced when evaluation throws, so a failed
			// read never leaves a name marked busy for later reads on this thread.
			_busy.Remove(key);
		}
	}

	/// The element's measured quantities by their names, read once on first use. A quantity
	/// reads by its own name and by its set's name before it (`Qto_PileBaseQuantities.GrossVolume`);
	/// where two sets share a name, the first one wins.
	public static Func<string, double?> Quantities(IQueryContext q, string id)
	{
		// The map is built on the first call and reused by this closure, so the quantity query
		// runs at most once per element read.
		Dictionary<string, double>? map = null;
		return name =>
		{
			if (map == null)
			{
				map = new Dictionary<string, double>();
				foreach (var set in q.Quantities(id))
					foreach (var qu in set.Quantities)
					{
						// TryAdd keeps the first quantity seen, so when two sets share a quantity
						// name the earlier set wins for the bare name.
						map.TryAdd(TagText.Squash(qu.Name), qu.Value);
						map.TryAdd(TagText.Squash($"{set.Name}.{qu.Name}"), qu.Value);
					}
			}
			if (map.TryGetValue(TagText.Squash(name), out var v)) return v;
			// A name spelled differently may still resolve to one of the set's own quantities.
			return QuantityNames.Resolve(name, k => map.TryGetValue(k, out var v) ? v : null) is var (_, resolved) ? resolved : null;
		};
	}

	/// A copy of a formula parameter with its evaluated `value`, shaped by the parameter's kind.
	public static JsonObject ResolvedOne(IModelView m, Entity e, Entity? type, JsonObject p, Func<string, double?>? more = null)
	{
		// The parameter is cloned so writing the evaluated value never changes the element's
		// stored parameter.
		var q = (JsonObject)p.DeepClone();
		var (val, _) = EvaluateValue(m, e, type, p, more);
		// An evaluation error leaves value null; a non-number result for a numeric kind is also
		// null.
		q["value"] = val is not XValue r ? null
			: (string?)p["kind"] is "text" or "choice" ? JsonValue.Create(r.AsText)
			: (string?)p["kind"] is "bool" ? JsonValue.Create(r.Truth)
			: r.Number is not { } d ? null
			: JsonValue.Create(Math.Round(d, 9)); // no 0.30000000000000004 for a formula that said .3
		return q;
	}

	public static List<JsonObject> Resolved(IModelView m, Entity e, Entity? type, Func<string, double?>? more = null)
	{
		if (e?.Attrs["params"] is not JsonArray ps) return [];
		// Parameters without a formula are returned as the same objects, not copies.
		return ps.OfType<JsonObject>().Select(p => IsFormula(p) ? ResolvedOne(m, e, type, p, more) : p).ToList();
	}

	/// Whether a formula reads as a text or a number on this element: a template is text, and so
	/// is an expression whose result is a text that is not a number.
	public static string KindOf(IModelView m, Entity e, string formula)
	{
		if (IsTemplate(formula)) return "text";
		var type = m.RelatingOf(e.Id, "IfcRelDefinesByType");
		return Expr.TryEvalValue(formula, n => Read(m, e, type, null, n)).Result is { IsText: true, IsNumericText: false } ? "text" : "number";
	}

	/// One shape for every query: `value` is the number or the text (or null), `error` is the
	/// sentence or null, and `text` is the value as written out.
	private static JsonObject Result(XValue? value, string? error, string? kind = null) => new()
	{
		["value"] = value is not XValue r ? null
			: kind is "text" or "choice" || r.Number is not { } d ? JsonValue.Create(r.AsText)
			: JsonValue.Create(Math.Round(d, 9)),
		["error"] = error,
		["text"] = value is not XValue t ? null : t.Number is { } n && !t.IsText ? n.ToString("0.###", CultureInfo.InvariantCulture) : t.AsText,
	};

	public static void Register(IModuleRegistry r)
	{
		// One element's formula parameters, each with its value or its error.
		r.Query("params.evaluate", (q, a) =>
		{
			var e = q.Model.Get((string?)a["id"] ?? "") ?? throw new CommandException("Which element?");
			var type = q.Model.RelatingOf(e.Id, "IfcRelDefinesByType");
			var more = ParamFormulas.Quantities(q, e.Id);
			var resolved = new JsonArray();
			var ps = e.Attrs["params"] as JsonArray ?? [];
			foreach (var p in ps.OfType<JsonObject>().Where(IsFormula))
			{
				var (val, err) = ParamFormulas.EvaluateValue(q.Model, e, type, p, more);
				var kind = (string?)p["kind"];
				// For a numeric parameter a text result becomes an error and the value is dropped,
				// matching Evaluate.
				if (val is { } v && v.Number is null && kind is not ("text" or "choice"))
				{
					err = $"„{v.Text}” is a text, not a number.";
					val = null;
				}
				var row = Result(val, err, kind);
				row["name"] = (string?)p["name"];
				row["pset"] = (string?)p["pset"];
				row[Key] = (string?)p[Key];
				resolved.Add(row);
			}
			return new JsonObject { ["params"] = resolved };
		});
		r.Query("params.tryFormula", (q, a) =>
		{
			var e = q.Model.Get((string?)a["id"] ?? "") ?? throw new CommandException("Which element?");
			var type = q.Model.RelatingOf(e.Id, "IfcRelDefinesByType");
			var f = (string?)a[ParamFormulas.Key] ?? "";
			// A bad formula returns as an error row rather than throwing, so the inspector can
			// show it while typing.
			try { ParamFormulas.Check(f); }
			catch (CommandException x) { return Result(null, x.Message); }
			// The probe carries no set or element name, so its busy key never matches a stored
			// parameter's key.
			var probe = new JsonObject { ["name"] = "?", [ParamFormulas.Key] = f };
			var (v, err) = ParamFormulas.EvaluateValue(q.Model, e, type, probe, ParamFormulas.Quantities(q, e.Id));
			return Result(v, err, (string?)a["kind"]);
		});
		// An element's label fields, resolved.
		r.Query("params.fields", (q, a) =>
		{
			var e = q.Model.Get((string?)a["id"] ?? "") ?? throw new CommandException("Which element?");
			return TagText.Fields(q.Model, e, DraftingResources.Book(q.Model).Units, q);
		});
		// What a formula text can mean on this element: the scopes it can read, and the
		// functions — the reader's own lists (`ParamScopes.Names`, `Expr.FunctionNames`), so a
		// suggestion is a name that reads. Asking without an id lists the scopes without their
		// elements.
		r.Query("params.scopes", (q, a) =>
		{
			// An unknown or missing id gives null here instead of an error, and each scope then
			// lists with null id and name.
			var e = q.Model.Get((string?)a["id"] ?? "");
			return new JsonObject
			{
				["scopes"] = new JsonArray(ParamScopes.Names.Select(s => (JsonNode)new JsonObject
				{
					["scope"] = s,
					["id"] = e == null ? null : ParamScopes.Of(q.Model, e, s)?.Id,
					["name"] = e == null ? null : ParamScopes.Of(q.Model, e, s)?.Name,
				}).ToArray()),
				["functions"] = new JsonArray(Expr.FunctionNames.Select(f => (JsonNode)f).ToArray()),
			};
		});
	}
}
