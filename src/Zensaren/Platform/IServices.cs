namespace Zensaren.Platform;

/// <summary>The services that modules registered for each other, by the interface they implement.</summary>
public interface IServices
{
    T? Get<T>() where T : class;
    IReadOnlyList<T> All<T>() where T : class;
}
