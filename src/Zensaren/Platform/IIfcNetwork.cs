namespace Zensaren.Platform;

/// <summary>A module's distribution networks, as IFC's systems, ports and their connections.</summary>
public interface IIfcNetwork;
