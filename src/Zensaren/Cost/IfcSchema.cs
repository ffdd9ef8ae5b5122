/*
 * Answers one question for costing: whether an IFC class name is in a fixed set of distribution
 * (building services) classes, from the generic flow supertypes down to concrete types such as
 * pumps and lamps.
 */
namespace Zensaren.Cost;

/// <summary>What the IFC schema says of a class, as far as costing asks: whether it is a distribution
/// element (building services).</summary>
public static class IfcSchema
{
    /// <summary>
    /// A name matches only as written: the set uses the default, case-sensitive string comparer and
    /// does no inheritance walk, so "ifcpump" or an unlisted subtype returns false.
    /// </summary>
    private static readonly HashSet<string> Distribution =
    [
        "IfcDistributionElement", "IfcDistributionFlowElement", "IfcDistributionControlElement", "IfcDistributionChamberElement",
        "IfcFlowSegment", "IfcFlowFitting", "IfcFlowTerminal", "IfcFlowController", "IfcFlowMovingDevice",
        "IfcFlowStorageDevice", "IfcFlowTreatmentDevice", "IfcEnergyConversionDevice",
        "IfcPipeSegment", "IfcPipeFitting", "IfcDuctSegment", "IfcDuctFitting", "IfcCableSegment", "IfcCableFitting",
        "IfcCableCarrierSegment", "IfcCableCarrierFitting", "IfcAirTerminal", "IfcAirTerminalBox", "IfcDamper",
        "IfcValve", "IfcPump", "IfcFan", "IfcCompressor", "IfcBoiler", "IfcChiller", "IfcCoil", "IfcHeatExchanger",
        "IfcSpaceHeater", "IfcUnitaryEquipment", "IfcTank", "IfcSanitaryTerminal", "IfcWasteTerminal", "IfcLightFixture",
        "IfcLamp", "IfcOutlet", "IfcSwitchingDevice", "IfcElectricAppliance", "IfcElectricDistributionBoard",
        "IfcProtectiveDevice", "IfcJunctionBox", "IfcFireSuppressionTerminal", "IfcSensor", "IfcActuator", "IfcAlarm",
        "IfcController", "IfcFlowMeter", "IfcFilter", "IfcInterceptor",
    ];

    /// <summary>
    /// A plain hash lookup.
    /// </summary>
    public static bool IsDistribution(string ifcClass) => Distribution.Contains(ifcClass);
}
