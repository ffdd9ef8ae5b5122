namespace Zensaren.Model;

/// <summary>A change that the model refuses: an id that is there twice, or missing.</summary>
public sealed class ModelException(string message) : Exception(message);
