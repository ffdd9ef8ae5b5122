namespace Zensaren.Drawing.Documents;

/// <summary>Text as documents write it.</summary>
public static class DocText
{
    /// <summary>The text escaped for XML content and attribute values.</summary>
    public static string Xml(string s) => System.Security.SecurityElement.Escape(s) ?? "";
}
