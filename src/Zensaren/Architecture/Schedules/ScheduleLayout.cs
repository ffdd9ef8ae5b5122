using System.Globalization;

namespace Zensaren.Architecture.Schedules;

/// <summary>How schedules and labels write sizes.</summary>
public static class ScheduleLayout
{
    /// <summary>A length in metres as whole millimetres; null where it is no number.</summary>
    public static string? Mm(double metres) =>
        double.IsFinite(metres) ? Math.Round(metres * 1000).ToString(CultureInfo.InvariantCulture) : null;
}
