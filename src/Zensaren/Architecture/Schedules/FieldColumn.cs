using System.Text.Json.Nodes;

namespace Zensaren.Architecture.Schedules;

/// <summary>
/// One table column, as a component inside an attribute's <c>columns</c> collection.
/// A column is either a plain parameter read (<see cref="Field"/>) or a column
/// formula (<see cref="Formula"/>); when a formula is present it takes precedence
/// for the column's <see cref="Token"/>.
/// </summary>
public sealed record FieldColumn(
    string Field,
    string? Formula,
    string? Heading,
    string? Aggregate,
    string? Unit,
    int? Decimals,
    string? Format = null)
{
    /// <summary>Accepted <see cref="Aggregate"/> values.</summary>
    public static readonly string[] Aggregates =
        ["sum", "avg", "min", "max", "count", "countDistinct", "first", "list", "rows"];

    /// <summary>The reference this column's resolved values ride under: a plain
    /// field's own name (empty when none), a formula's "=Formula".</summary>
    public string Token => Formula is null ? Field ?? "" : "=" + Formula;

    public JsonObject ToJson()
    {
        var o = new JsonObject();
        // Only members that are not null are written, so a reader has to treat a missing key as
        // null. Field is declared non-nullable, but the check still drops it when a null was
        // passed in.
        if (Field is not null) o["field"] = Field;
        if (Formula is not null) o["formula"] = Formula;
        if (Heading is not null) o["heading"] = Heading;
        if (Aggregate is not null) o["aggregate"] = Aggregate;
        if (Unit is not null) o["unit"] = Unit;
        // Decimals is stored as a JSON number, not a string. Zero is kept because the check is for
        // null, not for zero.
        if (Decimals is not null) o["decimals"] = Decimals;
        if (Format is not null) o["format"] = Format;
        return o;
    }
}

/// <summary>
/// One row-sort entry, as a component inside an attribute's <c>sorts</c> collection.
/// Bare JSON string = ascending (<c>"Mark"</c>); object form
/// <c>{"field":"Mark","desc":true}</c> = descending. A sort on a formula column
/// names its token (<c>"=Prix"</c>).
/// </summary>
public sealed record FieldSort(string Field, bool Desc = false)
{
    /// <summary>
    /// A sort that is not descending is written as a bare JSON string and a descending one as an
    /// object, so a sort round-trips in the shorter form. The "desc" key is written only when true.
    /// </summary>
    public JsonNode ToJson() => Desc
        ? new JsonObject { ["field"] = Field, ["desc"] = true }
        : JsonValue.Create(Field)!;
}
