namespace Zensaren.Platform;

/// <summary>
/// Work that finishes in the background (a cloud's indexing) and brings a change to the model. The
/// change is not made on the worker's thread: it waits its turn like a command, is kept in the
/// history and reaches every client.
/// </summary>
public interface IDeliveries
{
    /// <summary>Which model the work starts on, taken before it starts.</summary>
    long Stamp();

    /// <summary>Queues the change that the work brings. It is dropped when the model it was
    /// stamped on is no longer open; <paramref name="ids"/> are the elements it is about.</summary>
    void Deliver(string label, long stamp, Action<ICommandContext> change, IReadOnlyList<string> ids);
}
