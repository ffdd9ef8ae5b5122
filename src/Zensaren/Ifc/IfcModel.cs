namespace Zensaren.Ifc;

/// <summary>What an IFC file says of itself as a whole: the units its project measures in.</summary>
public static class IfcModel
{
    /// <summary>The project's length unit in metres and its plane angle unit in radians (1 and 1 where it
    /// names none).</summary>
    public static (double Length, double Angle) ProjectUnits(StepFile f)
    {
        double length = 1, angle = 1;
        var project = f.OfType("IFCPROJECT").FirstOrDefault();
        if (f.Get(project?[8]) is { } assignment)
            foreach (var u in assignment[0] as List<object> ?? [])
                if (f.Get(u) is { } unit && (unit[1] as StepEnum)?.Value is { } kind)
                {
                    if (kind == "LENGTHUNIT") length = Factor(f, unit);
                    else if (kind == "PLANEANGLEUNIT") angle = Factor(f, unit);
                }
        return (length, angle);
    }

    /// <summary>A number argument; 0 where it is none.</summary>
    public static double Num(object? v) => v is double d ? d : 0;

    /// <summary>A unit in SI's own (metres, radians): an SI unit with its prefix, or a unit converted from one.</summary>
    private static double Factor(StepFile f, StepEntity unit)
    {
        if (unit.Type == "IFCSIUNIT")
            return (unit[2] as StepEnum)?.Value switch
            {
                "EXA" => 1e18, "PETA" => 1e15, "TERA" => 1e12, "GIGA" => 1e9, "MEGA" => 1e6, "KILO" => 1e3,
                "HECTO" => 1e2, "DECA" => 1e1, "DECI" => 1e-1, "CENTI" => 1e-2, "MILLI" => 1e-3, "MICRO" => 1e-6,
                "NANO" => 1e-9, "PICO" => 1e-12, "FEMTO" => 1e-15, "ATTO" => 1e-18, _ => 1,
            };
        if (unit.Type == "IFCCONVERSIONBASEDUNIT" && f.Get(unit[3]) is { } measure)
            return Num(measure[0]) * (f.Get(measure[1]) is { } si ? Factor(f, si) : 1);
        return 1;
    }
}
