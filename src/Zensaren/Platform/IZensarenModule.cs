namespace Zensaren.Platform;

/// <summary>A part of the program that brings element classes, geometry, commands and queries:
/// the engine creates each one at its start and lets it register what it offers.</summary>
public interface IZensarenModule
{
    string Id { get; }
    string Name { get; }
    void Register(IModuleRegistry r);
}
