using Zensaren.Model;

namespace Zensaren.Drafting;

/// <summary>The project's booked tag set: the one element that remembers, for each kind of tag, the field it wrote last.</summary>
public static class Set
{
    public const string Class = "ZensarenTagSet";

    /// <summary>The id of the booked set; empty while the project has none.</summary>
    public static string Booked(IModelView m) => m.OfClass(Class).FirstOrDefault()?.Id ?? "";
}
