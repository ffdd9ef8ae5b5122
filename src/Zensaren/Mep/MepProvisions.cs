using Zensaren.Platform;

namespace Zensaren.Mep;

/// <summary>MEP's provisions for openings: where its runs pass through the building.</summary>
public sealed class MepProvisions : IProvisionOpenings;
