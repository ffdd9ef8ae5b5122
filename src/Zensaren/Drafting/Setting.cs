using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Drafting;

/// <summary>Writes a remembered field into the booked tag set, making the set when there is none.</summary>
public static class Setting
{
    public static void Remember(IEdit edit, Entity? set, string member, string field)
    {
        if (set is null)
        {
            edit.Add(new Entity(edit.NewId(), Set.Class, "Tag fields", new JsonObject { ["items"] = new JsonObject { [member] = field } }));
            return;
        }
        var a = set.CloneAttrs();
        if (a["items"] is not JsonObject items) a["items"] = items = [];
        items[member] = field;
        edit.Replace(set.With(attrs: a));
    }
}
