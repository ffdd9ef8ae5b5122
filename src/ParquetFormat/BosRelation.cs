/*
 * Enumerates fifteen relation kinds with explicit numbers zero to fourteen, so each name keeps its
 * integer if members are reordered.
 */
namespace ParquetFormat;

public enum BosRelation
{
    PartOf = 0,
    MemberOf = 1,
    ContainedIn = 2,
    HostedBy = 3,
    ChildOf = 4,
    HasLayer = 5,
    HasMaterial = 6,
    ConnectsTo = 7,
    HasConnector = 8,
    BoundedBy = 9,
    TraverseTo = 10,
    Voids = 11,
    Fills = 12,
    Covers = 13,
    Serves = 14,
}
