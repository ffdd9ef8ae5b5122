namespace Zensaren.Platform;

/// <summary>A module's provisions for openings: where its runs need holes through the building.</summary>
public interface IProvisionOpenings;
