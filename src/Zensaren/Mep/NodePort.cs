using Zensaren.Geometry;

namespace Zensaren.Mep;

/// <summary>A port of a placed node, in world space.</summary>
public sealed record NodePort(string NodeId, RolePort Port, Vec3 At, Vec3 Dir);
