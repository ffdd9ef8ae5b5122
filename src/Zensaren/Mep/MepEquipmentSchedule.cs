/*
 * Lists every node of every system as one row, with duty and consumption as text. N formats the
 * numbers for this schedule and the other MEP schedules, and a shipped template groups these rows
 * by role with a count.
 */
using System.Globalization;
using Zensaren.Platform;

namespace Zensaren.Mep;

/// <summary>The equipment schedule: every node by system, with its role, storey, duty and consumption.</summary>
public sealed class MepEquipmentSchedule : IScheduleSource
{
    public string Kind => "mepEquipment";
    public string Label => "MEP equipment schedule";

    /// <summary>
    /// The template groups rows by Role and sums the per-row count, giving one line per role with
    /// the number of nodes that have it.
    /// </summary>
    public const string TemplateFields = """
        { "source": "mepEquipment", "groupBy": ["Role"], "count": true,
          "columns": [ { "field": "Role", "heading": "Role" }, { "field": "count", "heading": "No.", "aggregate": "sum" } ] }
        """;

    public static void RegisterTemplate(IModuleRegistry r) =>
        r.Service(ShippedScheduleTemplate.Of("mepEquipment", "MEP equipment by role", null, TemplateFields));

    public ScheduleGrid Grid(IQueryContext q)
    {
        var m = q.Model;
        List<IReadOnlyList<string>> rows = [.. Systems.All(m).SelectMany(s => Nodes.Of(m, s.Id).Select(n =>
        {
            var role = Nodes.RoleOf(n)!;
            // A node's own duty attribute overrides its role's default duty.
            double duty = n.NumOrNull("duty") ?? role.Duty, use = Nodes.Consumption(n, role);
            // Zero or negative duty and consumption show as blanks; Trim drops the trailing space
            // when the role has no duty unit.
            return (IReadOnlyList<string>)[s.Name, n.Name, role.Label, Spatial.StoreyOf(m, n.Id)?.Name ?? "",
                duty > 0 ? $"{N(duty)} {role.DutyUnit}".Trim() : "", use > 0 ? N(use) : ""];
        }))];
        return new(Label, ["System", "Name", "Role", "Storey", "Duty", "Consumption"], rows);
    }

    /// <summary>
    /// Rounds to three decimals and prints in invariant culture without trailing zeros: 1.23456
    /// gives "1.235", and 2.0 gives "2".
    /// </summary>
    internal static string N(double v) => Math.Round(v, 3).ToString(CultureInfo.InvariantCulture);
}
