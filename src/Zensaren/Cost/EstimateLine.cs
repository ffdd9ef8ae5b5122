namespace Zensaren.Cost;

/// <summary>One line of an estimate: an article's code and name, its quantity over the elements that
/// make it (or a manual quantity), its unit prices (material, labour, equipment, transport), and the
/// resources and shares that make it up.</summary>
public sealed class EstimateLine(string key, string chapter, string code)
{
    public string Key { get; } = key;
    public string Chapter { get; } = chapter;
    public string Code { get; } = code;
    public string Name { get; set; } = "";
    public string Unit { get; set; } = "";
    public double Quantity { get; set; }
    public string? Basis { get; set; }
    public double M { get; set; }
    public double L { get; set; }
    public double E { get; set; }
    public double T { get; set; }
    public double? Hours { get; set; }
    public string? Trade { get; set; }
    /// <summary>Whether a price was found (or pinned); an unpriced line counts at zero.</summary>
    public bool Priced { get; set; }
    /// <summary>The manual row's id; null for a derived line.</summary>
    public string? Manual { get; set; }
    public HashSet<string> Elements { get; } = [];
    public List<string> Tasks { get; } = [];
    public List<LineResource> Resources { get; } = [];
    public List<LineShare> Shares { get; } = [];

    /// <summary>The unit price: its four components.</summary>
    public double Price => M + L + E + T;

    /// <summary>What the line costs: its quantity at its unit price, to the cent.</summary>
    public double Value => Money.Round(Quantity * Price);
}
