using System.Text.Json.Nodes;

namespace Zensaren.Platform;

/// <summary>Runs the steps a conversion or an import proposes, each as the engine's command of that name, all
/// in the command that asked: one history step, kept or refused whole.</summary>
public static class TableSteps
{
    public static JsonArray Run(ICommandContext ctx, IReadOnlyList<TableStep> steps)
    {
        var commands = (ctx.Services as ModuleRegistry)?.Commands ?? throw new CommandException("The engine's commands are not at hand.");
        var done = new JsonArray();
        foreach (var step in steps)
        {
            if (!commands.TryGetValue(step.Command, out var command)) throw new CommandException($"There is no command „{step.Command}”.");
            JsonNode? result;
            // A step that is refused refuses the whole run, saying which step it was.
            try { result = command.Run(ctx, (JsonObject)step.Args.DeepClone()); }
            catch (CommandException ex) { throw new CommandException($"{step.Label}: {ex.Message}"); }
            done.Add(new JsonObject { ["command"] = step.Command, ["label"] = step.Label, ["result"] = result });
        }
        return done;
    }
}
