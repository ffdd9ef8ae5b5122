namespace Zensaren.Platform;

/// <summary>A module's say in what a deletion takes with it.</summary>
public interface IDeletion;
