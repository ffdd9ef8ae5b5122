namespace Zensaren.Platform;

/// <summary>A kind of schedule that a module offers.</summary>
public interface IScheduleSource
{
    string Kind { get; }
    string Label { get; }
}
