using System.Runtime.CompilerServices;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>Values worked out from an element, kept for each version of the model: a new version is
/// a new model, so nothing kept from an older one is read again.</summary>
public sealed class RevisionCache<T>
{
    private readonly ConditionalWeakTable<IModelView, Dictionary<string, T>> _byModel = new();

    public T Get(Entity e, IModelView m, Func<IModelView, T> make)
    {
        var kept = _byModel.GetOrCreateValue(m);
        lock (kept)
        {
            if (kept.TryGetValue(e.Id, out var v)) return v;
        }
        var made = make(m);
        lock (kept) kept[e.Id] = made;
        return made;
    }
}
