using Zensaren.Model;

namespace Zensaren.Structure;

/// <summary>Structure's stand-in for Architecture's stored bodies (issue 14 owns them): the structure
/// commands make every member from its attributes, so none keeps a body as it came from a file.</summary>
internal static class StoredBodies
{
    public static bool Has(Entity e) => false;
}
