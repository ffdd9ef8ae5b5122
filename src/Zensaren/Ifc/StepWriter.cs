using System.Text;

namespace Zensaren.Ifc;

/// <summary>The DATA section of a STEP file as it is written: each instance gets the next #id.</summary>
public sealed class StepWriter
{
    private readonly StringBuilder _data = new();
    private int _next;

    /// <summary>Writes one instance of the type (in capitals) with its parameters, already as STEP text
    /// (null is $), and gives its reference.</summary>
    public string Add(string entity, params string?[] args)
    {
        string id = "#" + ++_next;
        _data.Append(id).Append('=').Append(entity.ToUpperInvariant()).Append('(')
            .AppendJoin(',', args.Select(a => a ?? "$")).Append(");\n");
        return id;
    }

    /// <summary>The whole file: its header (a reference view of that schema, named and dated) and the instances.</summary>
    public string File(string schema, string name, DateTime at) =>
        "ISO-10303-21;\nHEADER;\n" +
        "FILE_DESCRIPTION(('ViewDefinition [ReferenceView]'),'2;1');\n" +
        $"FILE_NAME({Step.S(name)},'{at:yyyy-MM-ddTHH:mm:ss}',(''),(''),'Zensaren','Zensaren','');\n" +
        $"FILE_SCHEMA(('{schema}'));\nENDSEC;\nDATA;\n" + _data + "ENDSEC;\nEND-ISO-10303-21;\n";
}
