namespace Zensaren.Ifc;

/// <summary>How the IFC export writes: in IFC4.3 (else IFC4), and grouped (elements of several parts as
/// assemblies of them).</summary>
public sealed record ExportOptions(bool Ifc43, bool Grouped = false)
{
    public string Schema => Ifc43 ? "IFC4X3_ADD2" : "IFC4";
}
