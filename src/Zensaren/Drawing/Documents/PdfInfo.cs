namespace Zensaren.Drawing.Documents;

/// <summary>What a PDF says about itself: title, author and subject, and its bookmarks.</summary>
public sealed record PdfInfo(string Title, string Author, string Subject, IReadOnlyList<PdfOutline>? Outline = null);
