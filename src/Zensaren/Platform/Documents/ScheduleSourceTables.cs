namespace Zensaren.Platform.Documents;

/// <summary>Documents' tables from the schedule sources the modules registered, by their kind.</summary>
public sealed class ScheduleSourceTables : IDocumentTables
{
    public IEnumerable<DocTableChoice> Choices(IQueryContext q) =>
        q.Services.All<IScheduleSource>().Select(s => new DocTableChoice(s.Kind, s.Label));

    public ScheduleGrid? Grid(IQueryContext q, string source) =>
        q.Services.All<IScheduleSource>().FirstOrDefault(s => s.Kind == source)?.Grid(q);
}
