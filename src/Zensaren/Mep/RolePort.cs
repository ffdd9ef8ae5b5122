using Zensaren.Geometry;

namespace Zensaren.Mep;

/// <summary>A port a role declares: its key, the service it carries ("*" for any), its flow, the
/// port it pairs with (supply and return), where it sits and faces in the node's own frame, and its size.</summary>
public sealed class RolePort(string key, string service, Flow flow, Vec3 at, Vec3 dir, double size = 0, string? pair = null)
{
    public string Key { get; } = key;
    public string Service { get; } = service;
    public Flow Flow { get; } = flow;
    public string? Pair { get; } = pair;
    public Vec3 At { get; } = at;
    public Vec3 Dir { get; } = dir;
    public double Size { get; } = size;

    public bool Takes(string service) => Service == "*" || Service == service;
}
