namespace Zensaren.Platform;

/// <summary>What a table of rows can be imported as: its columns, and the commands each row proposes.
/// <see cref="Hidden"/> keeps a target out of the lists a client offers.</summary>
public sealed record TableTarget(
    string Id, string Title, string Group, IReadOnlyList<TableColumn> Columns,
    Func<IQueryContext, TableRow, IReadOnlyList<TableStep>> Steps, bool Hidden, string Description, string[][] Sample);
