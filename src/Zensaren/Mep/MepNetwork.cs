using Zensaren.Platform;

namespace Zensaren.Mep;

/// <summary>MEP's distribution networks for IFC: its systems, the nodes' ports and the runs connecting them.</summary>
public sealed class MepNetwork : IIfcNetwork;
