/*
 * Names the services a system can distribute, gives each a label, and maps each to the IFC class
 * its runs are made of.
 */
namespace Zensaren.Mep;

/// <summary>The services a system distributes, and the kind of run each is laid in.</summary>
public static class Services
{
    private static readonly (string Id, string Label)[] List =
    [
        ("heating", "Heating"), ("coldWater", "Cold water"), ("hotWater", "Hot water"), ("drainage", "Drainage"),
        ("supplyAir", "Supply air"), ("extractAir", "Extract air"), ("electrical", "Electrical"), ("gas", "Gas"),
        ("fuelOil", "Fuel oil"), ("fireAlarm", "Fire detection"), ("fireWater", "Fire water"),
    ];

    public static IEnumerable<string> All => List.Select(x => x.Id);

    /// <summary>
    /// FirstOrDefault on the tuple array yields a default tuple when the id is absent, whose Label
    /// is null, so an unknown service is labelled by its own id.
    /// </summary>
    public static string Label(string service) => List.FirstOrDefault(x => x.Id == service).Label ?? service;

    public static bool IsAir(string service) => service is "supplyAir" or "extractAir";

    public static string RunClass(string service) =>
        IsAir(service) ? "IfcDuctSegment" : service is "electrical" or "fireAlarm" ? "IfcCableSegment" : "IfcPipeSegment";
}
