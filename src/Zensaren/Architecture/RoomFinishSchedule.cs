using System.Globalization;
using Zensaren.Architecture.Schedules;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>The schedule of the rooms' finishes: a row for each layer and material of each finish laid,
/// with its thickness, gross and net area and volume.</summary>
public sealed class RoomFinishSchedule : IScheduleSource
{
    public string Kind => "roomFinishes";
    public string Label => "Room finishes";

    public ScheduleGrid Grid(IQueryContext q)
    {
        static string F(double v, int d) => Math.Round(v, d).ToString("0." + new string('0', d), CultureInfo.InvariantCulture);
        var rows = new List<IReadOnlyList<string>>();
        foreach (var room in q.Model.OfClass(Rooms.Class).OrderBy(r => r.Name, StringComparer.Ordinal))
            foreach (var finish in q.Model.OfClass(RoomFinishes.Class).Where(f => f.Str("roomId") == room.Id))
                foreach (var x in RoomFinishes.Measures(q.Geometry(finish.Id)))
                    rows.Add([room.Name, x.Part, q.Model.RelatingOf(finish.Id, "IfcRelDefinesByType")?.Name ?? "", x.Material,
                        ScheduleLayout.Mm(x.Thickness) ?? "", F(x.Gross, 2), F(x.Net, 2), F(x.Volume, 3)]);
        return new ScheduleGrid(Label, ["Room", "Part", "Finish", "Material", "Thickness (mm)", "Gross area (m²)", "Net area (m²)", "Volume (m³)"], rows);
    }
}
