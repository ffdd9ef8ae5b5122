namespace Zensaren.Platform.Documents;

/// <summary>The tables documents can hold, by source.</summary>
public interface IDocumentTables
{
    IEnumerable<DocTableChoice> Choices(IQueryContext q);
    /// <summary>The table of a source, filled from the model; null when no table has that source.</summary>
    ScheduleGrid? Grid(IQueryContext q, string source);
}
