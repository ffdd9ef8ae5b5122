namespace Zensaren.Mep;

/// <summary>The rules the runs are laid by.</summary>
public static class MepHooks
{
    public static ILayingRule? Laying { get; set; } = new RunLaying();
}
