namespace Zensaren.Ifc;

/// <summary>One instance of a STEP file: its id, its type in capitals and its arguments. An argument is null
/// ($ or *), a double, a string, a <see cref="StepRef"/>, a <see cref="StepEnum"/> or a List&lt;object&gt;; a typed
/// value such as IFCLABEL('x') is its inner value.</summary>
public sealed class StepEntity(int id, string type, IReadOnlyList<object?> args)
{
    public int Id { get; } = id;
    public string Type { get; } = type;
    public IReadOnlyList<object?> Args { get; } = args;

    /// <summary>The argument at that place, or null past the last.</summary>
    public object? this[int i] => i >= 0 && i < Args.Count ? Args[i] : null;
}
