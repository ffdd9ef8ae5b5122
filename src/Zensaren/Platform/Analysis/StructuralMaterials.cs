using System.Globalization;
using System.Text.RegularExpressions;
using Zensaren.Model;

namespace Zensaren.Platform.Analysis;

/// <summary>
/// Materialul structural al unui element: modul de deformație, coeficient Poisson, rezistențe și densitate, în unitățile IFC
/// (presiuni în Pa, densitate în kg/m³). Fiecare valoare își poartă sursa: proprietatea citită din proiect
/// (Pset_Material*) sau numele materialului (clasa „C30/37” din EN 1992-1-1 Tabelul 3.1, oțelul „S355” din EN 1993-1-1 Tabelul 3.1,
/// clasa lemnului C24 etc.), sau una implicită — etichetată.
/// </summary>
public sealed record StructuralMaterial(
    string Id, string Name, string Kind,
    MaterialValue E, MaterialValue Poisson, MaterialValue Fy, MaterialValue Fc, MaterialValue Density,
    string Grade, string Standard, IReadOnlyList<string> Sources);

/// <summary>
/// Cu ce material se calculează un element structural din IFC: valorile Pset_Material* din proiect, cu un fallback explicit
/// pe numele materialului ("C30/37", "S355", "C24", "GL24h").
/// </summary>
public static partial class StructuralMaterials
{

    /// <summary>
    /// Determină materialul structural al unui element. Nu face medii pentru materiale compuse; valorile din proiect aflate în afara
    /// intervalului plauzibil sunt lăsate deoparte și notate în <see cref="StructuralMaterial.Sources"/>. Fiecare valoare care provine
    /// din proiect are prioritate față de cea dedusă din numele materialului.
    /// </summary>
    public static StructuralMaterial Of(IModelView m, Entity material)
    {
        string name = material.Name;
        var fields = MaterialFields.Of(material);

        // 1) proprietăți declarate explicit în IFC (Pset_Material*), păstrate doar dacă sunt în intervalul plauzibil.
        var sources = new List<string>();
        // Static, so it captures nothing; it appends to the shared sources list. A missing or
        // non-numeric parameter yields null silently, with no note.
        static MaterialValue? From(string key, double min, double max, string unit, MaterialFieldSet fields,
            string name, List<string> sources)
        {
            MaterialParam? p = fields.Param(key);
            if (p is not null && Json.Number(p.Value) is double d)
            {
                // Bounds are inclusive and in IFC base units. A modulus entered in GPa, such as
                // 30, falls below 1e6, is noted in sources and is left for the name-based
                // fallback. A NaN fails every comparison and is rejected.
                if (d >= min && d <= max && double.IsFinite(d))
                    return new MaterialValue(d, $"project: material „{name}”, {key} ({unit})");
                sources.Add($"{key} = {d.ToString(CultureInfo.InvariantCulture)} is not a value in {unit} (IFC's unit): left out");
            }
            return null;
        }
        MaterialValue? e = From("Pset_MaterialMechanical.YoungModulus", 1e6, 1e12, "Pa", fields, name, sources);
        MaterialValue? v = From("Pset_MaterialMechanical.PoissonRatio", 0, 0.5, "a ratio", fields, name, sources);
        MaterialValue? fy = From("Pset_MaterialSteel.YieldStress", 1e6, 5e9, "Pa", fields, name, sources);
        MaterialValue? fc = From("Pset_MaterialConcrete.CompressiveStrength", 1e6, 5e8, "Pa", fields, name, sources);
        // Unlike From, density bounds are exclusive and a rejected value leaves no note in
        // sources.
        MaterialValue? rho = MaterialMeasure.DensityOf(material) is double d2 && d2 > 1 && d2 < 25000
            ? new MaterialValue(d2, $"project: material „{name}”, density (kg/m³)") : null;

        // Name and category are lowercased together and tested by substring. The rebar exclusion
        // and the keyword fallback therefore also fire on the category, and "block" also matches
        // words that contain it.
        string words = (name + " " + fields.Category).ToLowerInvariant();
        string kind = "other";
        string? grd = null, std = null;

        // 2) beton după clasa EN 1992-1-1:2004 Tabelul 3.1: fck (rezistența caracteristică pe cilindru) și Ecm; ν = 0,2.
        Match concrete = ConcreteClass().Match(name);
        // The class must be an exact key. A well-formed class not in the table, such as C28/35,
        // falls through to the steel, timber and keyword checks instead.
        if (concrete.Success && Concrete.TryGetValue("C" + concrete.Groups[1].Value + "/" + concrete.Groups[2].Value,
            out (double FckMpa, double EcmGpa) c))
        {
            kind = "concrete";
            grd = "C" + concrete.Groups[1].Value + "/" + concrete.Groups[2].Value;
            std = "EN 1992-1-1:2004";
            // "??=" only fills gaps, so any plausible project value keeps priority over the table
            // value.
            e ??= new MaterialValue(c.EcmGpa * 1e9, $"EN 1992-1-1:2004 Table 3.1, {grd}: Ecm = {c.EcmGpa} GPa");
            fc ??= new MaterialValue(c.FckMpa * 1e6, $"EN 1992-1-1:2004 Table 3.1, {grd}: fck = {c.FckMpa} MPa (characteristic cylinder strength)");
            v ??= new MaterialValue(0.2, "EN 1992-1-1:2004 §3.1.3(4): ν = 0.2 for uncracked concrete");
        }
        // 3) oțel laminat S235…S460 (EN 1993-1-1 Tabelul 3.1, t ≤ 40 mm); armătura (rebar, B500) e exclusă.
        else if (SteelGrade().Match(name) is { Success: true } s && !words.Contains("rebar") && !words.Contains("b500"))
        {
            kind = "steel";
            grd = "S" + s.Groups[1].Value;
            std = "EN 1993-1-1:2005";
            // The indexer cannot miss: SteelGrade captures only the six numbers used as keys here.
            double fyNom = Steel[grd];
            fy ??= new MaterialValue(fyNom * 1e6, $"EN 1993-1-1:2005 Table 3.1, {grd}: fy = {fyNom} MPa for t ≤ 40 mm");
            e ??= new MaterialValue(210e9, "EN 1993-1-1:2005 §3.2.6: E = 210 000 MPa");
            v ??= new MaterialValue(0.3, "EN 1993-1-1:2005 §3.2.6: ν = 0.3");
        }
        // 4) lemn cu clasele EN 338 / EN 14080: E0,mean și ρmean.
        else if (TimberClass().Match(name) is { Success: true } tm && Timber.FirstOrDefault(t =>
            t.Key.Equals(tm.Groups[1].Value, StringComparison.OrdinalIgnoreCase)) is { Key: not null } tr)
        {
            kind = "timber";
            grd = tr.Key;
            std = tr.Value.Standard;
            // The table label depends only on the standard prefix: EN 338 entries cite Table 1,
            // all others Table 5.
            string tb = tr.Value.Standard.StartsWith("EN 338") ? "Table 1" : "Table 5";
            e ??= new MaterialValue(tr.Value.EMeanGpa * 1e9, $"{tr.Value.Standard} {tb}, {grd}: E0,mean = {tr.Value.EMeanGpa} GPa (parallel to the grain)");
            rho ??= new MaterialValue(tr.Value.RhoMean, $"{tr.Value.Standard} {tb}, {grd}: ρmean = {tr.Value.RhoMean} kg/m³");
        }
        // 5) tipul după cuvintele din nume și categorie, fără valori.
        else
        {
            // Only the kind is set here. Every value the project did not supply stays null, and
            // grade and standard stay null.
            if (words.Contains("concrete") || words.Contains("beton")) kind = "concrete";
            else if (words.Contains("steel") || words.Contains("oțel") || words.Contains("otel")) kind = "steel";
            else if (words.Contains("timber") || words.Contains("wood") || words.Contains("lemn") || words.Contains("glulam") || words.Contains("clt")) kind = "timber";
            else if (words.Contains("brick") || words.Contains("masonry") || words.Contains("cărămidă") || words.Contains("zidărie") || words.Contains("block")) kind = "masonry";
        }
        // 6) densitate implicită pentru oțel: ρ = 7850 kg/m³ (EN 1993-1-1 §3.2.6).
        if (rho is null && kind == "steel")
            rho = new MaterialValue(7850, "EN 1993-1-1:2005 §3.2.6: ρ = 7850 kg/m³");
        // beton armat: 25 kN/m³ (EN 1991-1-1 Tabelul A.1), convertit în kg/m³.
        if (rho is null && kind == "concrete" && (words.Contains("reinforced") || words.Contains("armat")))
            rho = new MaterialValue(25 * 1e3 / 9.80665, "EN 1991-1-1:2002 Table A.1: reinforced normal-weight concrete 25 kN/m³");

        // Grade and standard are null unless a concrete, steel or timber class matched.
        return new StructuralMaterial(material.Id, name, kind, e, v, fy, fc, rho, grd, std, sources);
    }

    // class of concrete → (fck char. pe cilindru [MPa], Ecm [GPa]) — EN 1992-1-1:2004 Table 3.1, normal-weight concrete.
    static readonly Dictionary<string, (double FckMpa, double EcmGpa)> Concrete = new()
    {
        ["C12/15"] = (12, 27), ["C16/20"] = (16, 29), ["C20/25"] = (20, 30), ["C25/30"] = (25, 31), ["C30/37"] = (30, 33), ["C35/45"] = (35, 34),
        ["C40/50"] = (40, 35), ["C45/55"] = (45, 36), ["C50/60"] = (50, 37), ["C55/67"] = (55, 38), ["C60/75"] = (60, 39), ["C70/85"] = (70, 41),
        ["C80/95"] = (80, 42), ["C90/105"] = (90, 44),
    };
    // structural grade of steel → fy nominal [MPa], t ≤ 40 mm — EN 1993-1-1:2005 Table 3.1 (the lowest interval for rolled items).
    static readonly Dictionary<string, double> Steel = new()
    { ["S235"] = 235, ["S275"] = 275, ["S355"] = 355, ["S420"] = 420, ["S450"] = 440, ["S460"] = 460 };
    // class of timber → E0,mean [GPa], density mean [kg/m³], standard: EN 338 (solid timber) and EN 14080 (glued laminated timber).
    static readonly Dictionary<string, (double EMeanGpa, double RhoMean, string Standard)> Timber = new()
    {
        ["C14"] = (7, 350, "EN 338:2016"), ["C16"] = (8, 370, "EN 338:2016"), ["C18"] = (9, 380, "EN 338:2016"),
        ["C20"] = (9.5, 400, "EN 338:2016"), ["C22"] = (10, 410, "EN 338:2016"), ["C24"] = (11, 420, "EN 338:2016"),
        ["C27"] = (11.5, 430, "EN 338:2016"), ["C30"] = (12, 460, "EN 338:2016"),
        ["GL24h"] = (11.5, 420, "EN 14080:2013"), ["GL28h"] = (12.6, 460, "EN 14080:2013"),
        ["GL30c"] = (13, 430, "EN 14080:2013"),
    };

    /// <summary>
    /// The negative lookahead stops "C30/37" or "C30 / 37" from being read as timber class C30.
    /// Concrete is also tried before timber, so a concrete class name never reaches this pattern.
    /// </summary>
    [GeneratedRegex(@"\b(C(?:14|16|18|20|22|24|27|30)|GL(?:24h|28h|30c))\b(?!\s?/)", RegexOptions.IgnoreCase)]
    private static partial Regex TimberClass();

    // „C30/37”, „c 25 / 30” — clasa de rezistență a betonului.
    [GeneratedRegex(@"\bC\s?(\d{2})\s?/\s?(\d{2,3})\b", RegexOptions.IgnoreCase)]
    private static partial Regex ConcreteClass();
    // „S355”, „S 275 J2”, „S460 M” — clasa oțelului structural (S235…S460).
    [GeneratedRegex(@"\bS\s?(235|275|355|420|450|460)", RegexOptions.IgnoreCase)]
    private static partial Regex SteelGrade();
}
