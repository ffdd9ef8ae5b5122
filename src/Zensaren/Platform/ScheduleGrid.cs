namespace Zensaren.Platform;

/// <summary>A schedule as a table of text: its title, its column headings and its rows of cells, each row as
/// long as the headings.</summary>
public sealed record ScheduleGrid(string Title, IReadOnlyList<string> Columns, IReadOnlyList<IReadOnlyList<string>> Rows);
