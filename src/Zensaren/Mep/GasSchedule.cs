/*
 * Builds the gas appliance grid from every system whose service is gas, keeping the nodes whose
 * role is an endpoint for gas. Each gets a row with its name, appliance label, flue and
 * consumption, and a summed total row follows.
 */
using Zensaren.Platform;

namespace Zensaren.Mep;

/// <summary>The gas appliances: every node burning gas, with its flue class and what it draws, and the total.</summary>
public sealed class GasSchedule : IScheduleSource
{
    public string Kind => "gasAppliances";
    public string Label => "Gas appliances";

    public ScheduleGrid Grid(IQueryContext q)
    {
        var m = q.Model;
        // The endpoint filter leaves out the sources, such as the meter; the list is kept so it
        // can be summed again for the total.
        var burners = Systems.All(m).Where(s => Systems.Service(s) == "gas").SelectMany(s => Nodes.Of(m, s.Id))
            .Where(n => Nodes.RoleOf(n)!.KindIn("gas") == "endpoint").ToList();
        List<IReadOnlyList<string>> rows = [.. burners.Select(n => (IReadOnlyList<string>)[n.Name, Nodes.RoleOf(n)!.Label,
            Nodes.Flue(n, Nodes.RoleOf(n)!), MepEquipmentSchedule.N(Nodes.Consumption(n, Nodes.RoleOf(n)!))])];
        // The total row is added only when there is at least one appliance, so a model without any
        // gives an empty grid.
        if (rows.Count > 0) rows.Add(["Total", "", "", MepEquipmentSchedule.N(burners.Sum(n => Nodes.Consumption(n, Nodes.RoleOf(n)!)))]);
        return new(Label, ["Name", "Appliance", "Flue", "Consumption (m³/h)"], rows);
    }
}
