using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

public static partial class RoomFinishes
{
    /// <summary>Lays a finish type in a room afresh: what was laid goes, then one finish a part the type has
    /// layers for (floor, walls, ceiling), each of the type (<c>IfcRelDefinesByType</c>, which
    /// <see cref="SpecOf"/> reads) and in the room's storey, and the spec's slab under the room (<c>finishOf</c>);
    /// the room keeps the type as its <c>finishType</c>.</summary>
    public static void Apply(ICommandContext ctx, Entity room, Entity type)
    {
        var spec = SpecOf(ctx.Model, type) ?? throw new CommandException($"„{type.Name}”: the finish type cannot be read.");
        if (Rooms.Live(room, ctx.Model, ctx.Services) is null)
            throw new CommandException($"„{room.Name}” has no outline: its walls no longer close it.");
        Clear(ctx, room);
        var storeyId = Spatial.StoreyOf(ctx.Model, room.Id)?.Id;
        if (spec.Slab is { } slabSpec && storeyId is not null)
        {
            // The slab stands under the floor's layers, a floor of the one layer of its material, laid for the room.
            var layer = new LayerSpec(slabSpec.Material.Trim(), slabSpec.Thickness, true);
            var slabType = ctx.Model.OfClass("IfcSlabType").FirstOrDefault(t => LayerSets.LayersOf(ctx.Model, t.Id) is [{ } l]
                && string.Equals(l.Name, layer.Material, StringComparison.OrdinalIgnoreCase) && Math.Abs(l.Thickness - slabSpec.Thickness) < 1e-9)
                ?? Slabs.CreateType(ctx, null, [layer]);
            var slab = Slabs.Add(ctx, storeyId, Rooms.Live(room, ctx.Model, ctx.Services)!.Outer, room.Num("baseOffset") - Thickness(spec.Floor), slabType);
            var slabAttrs = ctx.Model.Get(slab.Id)!.CloneAttrs();
            slabAttrs["finishOf"] = room.Id;
            ctx.Replace(ctx.Model.Get(slab.Id)!.With(attrs: slabAttrs));
        }
        foreach (var (part, layers, kind) in new[] { ("floor", spec.Floor, "FLOORING"), ("walls", spec.Walls, "CLADDING"), ("ceiling", spec.Ceiling, "CEILING") })
        {
            if (layers is not { Count: > 0 }) continue;
            var finish = new Entity(ctx.NewId(), Class, $"{type.Name} ({part})", new JsonObject { ["roomId"] = room.Id, ["part"] = part, ["exportAs"] = "IfcCovering" }, kind);
            ctx.Add(finish);
            if (storeyId is not null) Spatial.Contain(ctx, storeyId, finish.Id);
            ctx.AddRelation(new Relation(ctx.NewId(), "IfcRelDefinesByType", type.Id, [finish.Id]));
        }
        var attrs = ctx.Model.Get(room.Id)!.CloneAttrs();
        attrs["finishType"] = type.Id;
        ctx.Replace(room.With(null, attrs));
    }
}
