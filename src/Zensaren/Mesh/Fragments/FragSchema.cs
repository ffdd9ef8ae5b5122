/*
 * Gives fixed integer indices for the slots of each fragment table, sbyte codes for enumerated
 * values, and the byte sizes of fixed records. Each nested class numbers its slots from zero
 * without gaps and ends with Fields, whose value equals the number of slots before it.
 */
namespace Zensaren.Mesh.Fragments;

/// <summary>The byte layouts of a Fragment&apos;s tables.</summary>
public static class FragSchema
{
    public static class Model
    {
        public const int Metadata = 0, Guids = 1, GuidsItems = 2;
        public const int MaxLocalId = 3, LocalIds = 4, Categories = 5;
        public const int Meshes = 6, Attributes = 7, Relations = 8;
        public const int RelationsItems = 9, Guid = 10, SpatialStructure = 11;
        public const int UniqueAttributes = 12, RelationNames = 13;
        /// <summary>
        /// Fields is 15 because slots 0 to 14 come before it; a new slot would take 15 and Fields
        /// would then become 16 to keep that count.
        /// </summary>
        public const int Indexes = 14, Fields = 15;
    }

    public static class Spatial
    {
        public const int LocalId = 0, Category = 1, Children = 2, Fields = 3;
    }

    public static class Meshes
    {
        public const int Coordinates = 0, MeshesItems = 1;
        public const int Samples = 2, Representations = 3;
        public const int Materials = 4, CircleExtrusions = 5, Shells = 6;
        public const int LocalTransforms = 7, GlobalTransforms = 8;
        public const int MaterialIds = 9, RepresentationIds = 10;
        public const int SampleIds = 11, LocalTransformIds = 12;
        /// <summary>
        /// Fields is 14, one past GlobalTransformIds at 13.
        /// </summary>
        public const int GlobalTransformIds = 13, Fields = 14;
    }

    public static class Attribute { public const int Data = 0, Fields = 1; }
    public static class Relation { public const int Data = 0, Fields = 1; }

    public static class Shell
    {
        public const int Profiles = 0, Holes = 1, Points = 2;
        public const int BigProfiles = 3, BigHoles = 4, Type = 5;
        public const int ProfilesFaceIds = 6, Fields = 7;
    }

    public static class ShellProfile { public const int Indices = 0, Fields = 1; }
    /// <summary>
    /// ShellHole has one more slot than ShellProfile, ProfileId, so its Fields is 2 rather than 1.
    /// </summary>
    public static class ShellHole { public const int Indices = 0, ProfileId = 1, Fields = 2; }

    /// <summary>
    /// Every code here is an sbyte, so each fits one signed byte, and several codes share the value
    /// zero while meaning different things.
    /// </summary>
    public const sbyte RenderedFacesOne = 0, RenderedFacesTwo = 1;
    public const sbyte StrokeDefault = 0;
    public const sbyte RepresentationShell = 1;
    public const sbyte ShellTypeNone = 0, ShellTypeBig = 1;

    /// <summary>
    /// Byte sizes of fixed records: a float vector is 3 floats of 4 bytes, 12, and a transform is
    /// a double position and two float directions, 48.
    /// </summary>
    public const int SizeFloatVector = 12, SizeTransform = 48, SizeMaterial = 6;
    public const int SizeRepresentation = 32, SizeSample = 16;

    /// <summary>The most shell points that a uint16 index reaches.</summary>
    public const int MaxSmallPoints = ushort.MaxValue;
}
