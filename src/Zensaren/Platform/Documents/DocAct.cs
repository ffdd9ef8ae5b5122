namespace Zensaren.Platform.Documents;

/// <summary>One step of a filled document, in order: a heading (with its level), a paragraph or list line, a
/// table, an image or a page break.</summary>
public sealed record DocAct(string Kind, string Text = "", int Level = 0, ScheduleGrid? Table = null, DocImage? Image = null);
