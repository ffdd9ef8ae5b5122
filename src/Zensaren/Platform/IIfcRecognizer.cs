using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>A module's part in an IFC import: the classes it takes, an element of ours made from a foreign one
/// whose shape reads as one of ours (its id, or null to keep it as the file has it), and what is done when all are in.</summary>
public interface IIfcRecognizer
{
    bool Takes(string ifcClass);
    string? Recognize(IEdit edit, ForeignElement e, RecognitionContext ctx);
    void Finish(IEdit edit, RecognitionContext ctx);
}
