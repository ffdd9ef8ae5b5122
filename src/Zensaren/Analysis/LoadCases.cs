using Zensaren.Model;

namespace Zensaren.Analysis;

/// <summary>The project's load cases.</summary>
public static class LoadCases
{
    public const string Class = "IfcStructuralLoadGroup";
    public const string Predefined = "LOAD_CASE";

    public static readonly string[] ActionTypes = ["PERMANENT_G", "VARIABLE_Q", "EXTRAORDINARY_A"];

    /// <summary>The sources of actions IFC names (IfcActionSourceTypeEnum, those a building's cases use).</summary>
    public static IEnumerable<string> ActionSources { get; } =
        ["DEAD_LOAD_G", "COMPLETION_G1", "LIVE_LOAD_Q", "SNOW_S", "WIND_W", "EARTHQUAKE_E", "USERDEFINED"];

    public static IEnumerable<LoadCase> All(IModelView m) =>
        m.OfClass(Class).Where(e => e.PredefinedType == Predefined).Select(LoadCase.From);
}
