using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>A kind of schedule that a module offers.</summary>
public interface IScheduleSource
{
    string Kind { get; }
    string Label { get; }
    /// <summary>The schedule of the whole model.</summary>
    ScheduleGrid Grid(IQueryContext q);
    /// <summary>The schedule as one user-authored schedule element asks for it; by default the whole model's.</summary>
    ScheduleGrid Grid(IQueryContext q, Entity schedule) => Grid(q);
}
