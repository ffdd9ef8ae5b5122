/*
 * Supplies the core's answers to document filling. It provides the project-info fields, today's
 * date and the number of storeys. It also provides two collections, storeys and issues, whose
 * items are string dictionaries formatted for the document's format.
 */
using System.Globalization;
using Zensaren.Platform.Cde;

namespace Zensaren.Platform.Documents;

/// <summary>The core's answers to documents: the project's facts, today's date and the number of storeys; the
/// storeys and the issues register as collections.</summary>
public sealed class CoreDocumentFields : IDocumentFields
{
    /// <summary>
    /// The date is today's date in the short pattern of the format's culture. The storey count is
    /// always written with invariant digits.
    /// </summary>
    public IEnumerable<DocField> Fields(IQueryContext q, DocFormat f) =>
    [
        .. ProjectInfo.Fields(q),
        new("date", "Date", DateTime.Today.ToString("d", DocumentFill.Culture(f))),
        new("project.storeys", "Storeys", Spatial.Storeys(q.Model).Count().ToString(CultureInfo.InvariantCulture)),
    ];

    public IEnumerable<DocCollection> Collections =>
    [
        new("storeys", "Storeys", "storey."),
        new("issues", "Issues", "issue."),
    ];

    /// <summary>
    /// An issue's date is parsed as a round-trip timestamp. A date that does not parse is passed on
    /// as its stored text. An unknown collection name yields no items.
    /// </summary>
    public IEnumerable<IReadOnlyDictionary<string, string>> Items(IQueryContext q, string collection, DocFormat f) => collection switch
    {
        "storeys" => Spatial.Storeys(q.Model).Select(s => new Dictionary<string, string>
        {
            ["name"] = s.Name, ["elevation"] = DocumentFill.Length(s.Num("elevation"), f),
        }),
        "issues" => CdeIssues.All(q.Model).Select(i => new Dictionary<string, string>
        {
            ["number"] = i.Number.ToString(CultureInfo.InvariantCulture), ["name"] = i.Name,
            ["revision"] = i.Revision, ["status"] = i.Status,
            ["date"] = DateTime.TryParse(i.At, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at)
                ? at.ToString("d", DocumentFill.Culture(f)) : i.At,
        }),
        _ => [],
    };
}
