using System.Text.RegularExpressions;

namespace Zensaren.Platform.Cde;

/// <summary>The codes an issue carries (ISO 19650 and its UK annex): revisions P01, P02… while preliminary and
/// C01, C02… once contractual; the suitability status S0–S7, A1–A9, B1–B9 or CR; and the container state.</summary>
public static partial class CdeRevisions
{
    [GeneratedRegex(@"^[PC]\d{2}$")]
    private static partial Regex Revision();

    [GeneratedRegex(@"^(S[0-7]|A[1-9]|B[1-9]|CR)$")]
    private static partial Regex Status();

    public static bool IsRevision(string code) => Revision().IsMatch(code);

    public static bool IsStatus(string code) => Status().IsMatch(code);

    public static IReadOnlyCollection<string> Containers { get; } = ["WIP", "Shared", "Published", "Archived"];
}
