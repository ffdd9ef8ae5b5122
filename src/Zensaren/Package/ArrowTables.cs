/*
 * Converts entities and relations to and from in-memory Arrow IPC streams, with one string column
 * per field plus an int32 index column. Each writer fills its column builders in step, builds one
 * record batch and serializes it through Write. Each reader takes every batch from Read and
 * rebuilds the records row by row, pairing each with its index. Readers find columns by the names
 * the writers give them. A row whose id is missing from the order gets int.MaxValue, so it sorts
 * after every ordered row.
 */
using System.Text.Json.Nodes;
using Apache.Arrow;
using Apache.Arrow.Ipc;
using Zensaren.Model;

namespace Zensaren.Package;

/// <summary>Entities and relations as Arrow IPC streams: a row each, its attributes as JSON text, and
/// its index in model order so rows from many parts sort back into one model.</summary>
public static class ArrowTables
{
    /// <summary>
    /// Every builder gets exactly one append per entity, including AppendNull for a missing
    /// predefined type, so all columns stay the same length and row i means the same entity in
    /// each.
    /// </summary>
    public static byte[] WriteEntities(IReadOnlyList<Entity> entities, IReadOnlyDictionary<string, int> order)
    {
        var id = new StringArray.Builder(); var cls = new StringArray.Builder(); var name = new StringArray.Builder();
        var predefined = new StringArray.Builder(); var attrs = new StringArray.Builder(); var index = new Int32Array.Builder();
        foreach (Entity e in entities)
        {
            id.Append(e.Id); cls.Append(e.Class); name.Append(e.Name);
            if (e.PredefinedType is null) predefined.AppendNull(); else predefined.Append(e.PredefinedType);
            // Attributes go in as compact JSON text, one string cell, and ReadEntities parses them
            // back into an object.
            attrs.Append(e.Attrs.ToJsonString());
            index.Append(order.GetValueOrDefault(e.Id, int.MaxValue));
        }
        return Write(new RecordBatch.Builder()
            .Append("id", false, id.Build()).Append("class", false, cls.Build()).Append("name", false, name.Build())
            .Append("predefinedType", true, predefined.Build()).Append("attrs", false, attrs.Build()).Append("index", false, index.Build())
            .Build());
    }

    public static byte[] WriteRelations(IReadOnlyList<Relation> relations, IReadOnlyDictionary<string, int> order)
    {
        var id = new StringArray.Builder(); var kind = new StringArray.Builder(); var relating = new StringArray.Builder();
        var related = new StringArray.Builder(); var attrs = new StringArray.Builder(); var index = new Int32Array.Builder();
        foreach (Relation r in relations)
        {
            id.Append(r.Id); kind.Append(r.Kind); relating.Append(r.Relating);
            // The related ids become one JSON array string; for example, ids a and b give
            // ["a","b"].
            related.Append(new JsonArray([.. r.Related.Select(x => (JsonNode?)x)]).ToJsonString());
            // A missing attribute object is stored as a null cell, not as the text null, so
            // ReadRelations gives back a null Attrs.
            if (r.Attrs is null) attrs.AppendNull(); else attrs.Append(r.Attrs.ToJsonString());
            index.Append(order.GetValueOrDefault(r.Id, int.MaxValue));
        }
        return Write(new RecordBatch.Builder()
            .Append("id", false, id.Build()).Append("kind", false, kind.Build()).Append("relating", false, relating.Build())
            .Append("related", false, related.Build()).Append("attrs", true, attrs.Build()).Append("index", false, index.Build())
            .Build());
    }

    /// <summary>
    /// Rows from every batch are gathered, not only the first. A null name becomes "", attributes
    /// that do not parse to an object become an empty object, and a null index becomes
    /// int.MaxValue.
    /// </summary>
    public static IEnumerable<(Entity, int)> ReadEntities(byte[] bytes)
    {
        var rows = new List<(Entity, int)>();
        foreach (RecordBatch b in Read(bytes))
        {
            StringArray id = Column(b, "id"), cls = Column(b, "class"), name = Column(b, "name"), pre = Column(b, "predefinedType"), attrs = Column(b, "attrs");
            // The index column must be int32; a column of another type is rejected just as a
            // missing one is.
            var index = b.Column("index") as Int32Array ?? throw new InvalidDataException("The project's model has no index column.");
            for (int i = 0; i < b.Length; i++)
                rows.Add((new Entity(id.GetString(i), cls.GetString(i), name.GetString(i) ?? "",
                    JsonNode.Parse(attrs.GetString(i) ?? "{}") as JsonObject ?? [], pre.GetString(i)), index.GetValue(i) ?? int.MaxValue));
        }
        return rows;
    }

    /// <summary>
    /// Items of the related array that are not strings are dropped, so the rebuilt list may be
    /// shorter than the stored one.
    /// </summary>
    public static IEnumerable<(Relation, int)> ReadRelations(byte[] bytes)
    {
        var rows = new List<(Relation, int)>();
        foreach (RecordBatch b in Read(bytes))
        {
            StringArray id = Column(b, "id"), kind = Column(b, "kind"), relating = Column(b, "relating"), related = Column(b, "related"), attrs = Column(b, "attrs");
            var index = b.Column("index") as Int32Array ?? throw new InvalidDataException("The project's relations have no index column.");
            for (int i = 0; i < b.Length; i++)
                rows.Add((new Relation(id.GetString(i), kind.GetString(i), relating.GetString(i),
                    [.. (JsonNode.Parse(related.GetString(i) ?? "[]") as JsonArray ?? []).Select(x => (string?)x).OfType<string>()],
                    attrs.GetString(i) is { } a ? JsonNode.Parse(a) as JsonObject : null), index.GetValue(i) ?? int.MaxValue));
        }
        return rows;
    }

    /// <summary>
    /// A column that is missing, or is not a string column, throws InvalidDataException.
    /// </summary>
    private static StringArray Column(RecordBatch b, string name) =>
        b.Column(name) as StringArray ?? throw new InvalidDataException($"The project's model has no {name} column.");

    private static byte[] Write(RecordBatch batch)
    {
        using var ms = new MemoryStream();
        // The writer is disposed in its own block before ToArray, so all it writes, the end marker
        // included, is in ms by then. leaveOpen leaves ms to the outer using.
        using (var w = new ArrowStreamWriter(ms, batch.Schema, leaveOpen: true))
        {
            w.WriteRecordBatch(batch);
            w.WriteEnd();
        }
        return ms.ToArray();
    }

    private static List<RecordBatch> Read(byte[] bytes)
    {
        using var r = new ArrowStreamReader(new MemoryStream(bytes));
        var batches = new List<RecordBatch>();
        // ReadNextRecordBatch returns null at the end of the stream, which ends the loop.
        for (RecordBatch? b; (b = r.ReadNextRecordBatch()) is not null;) batches.Add(b);
        return batches;
    }
}
