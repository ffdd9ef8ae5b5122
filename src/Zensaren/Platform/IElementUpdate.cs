namespace Zensaren.Platform;

/// <summary>A module's say in how an element's generic update is applied.</summary>
public interface IElementUpdate;
