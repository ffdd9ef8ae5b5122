/*
 * Turns a MeshScene into USDA text and, for USDZ, bundles that layer with the scene's texture
 * images. Text writes a header and a root Xform holding a Materials scope, with one
 * UsdPreviewSurface material per scene material in index order plus an optional black edge
 * material, followed by a building Xform with one Xform per group. Element recurses through
 * elements, emitting a Mesh per part and a BasisCurves prim for edges, each bound to a material
 * path looked up by index. Names keeps sibling prim names unique, and Identifier reduces display
 * names to legal prim names.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Zensaren.Mesh;

/// <summary>
/// Universal Scene Description. USDA is the grammar, USDZ is it packaged, with
/// the root layer first where readers look.
/// </summary>
public static partial class UsdWriter
{
    public const string LayerName = "model.usda";

    public static byte[] Usda(MeshScene scene) => Encoding.UTF8.GetBytes(Text(scene));

    /// <summary>
    /// The layer is the first entry, ahead of the images; bump maps are left out of the package,
    /// and the layer itself references only color and normal maps.
    /// </summary>
    public static byte[] Usdz(MeshScene scene)
    {
        var entries = new List<(string, byte[])> { (LayerName, Usda(scene)) };
        entries.AddRange(
            MapFiles(scene).Where(t => t.Kind != "bump")
                .Select(t => (t.Path, t.Texture.Bytes)));
        return Package(entries);
    }

    /// <summary>Only albedo, which is what USD calls color.</summary>
    public static List<(int Material, string Path, MeshTexture Texture)> TextureFiles(MeshScene scene) =>
        MapFiles(scene).Where(x => x.Kind == "color").Select(x => (x.Material, x.Path, x.Texture)).ToList();

    /// <summary>
    /// Every map on every material, one image apiece, named after the material
    /// and its index.
    /// </summary>
    public static List<(int Material, string Kind, string Path, MeshTexture Texture)> MapFiles(MeshScene scene) =>
        scene.Materials.SelectMany((m, i) => m.Maps().Select(x =>
            (i, x.Kind, $"textures/{Identifier(m.Name)}_{i}{(x.Kind == "color" ? "" : "_" + x.Kind)}.{((x.Texture.Mime == "image/jpeg") ? "jpg" : "png")}", x.Texture))).ToList();

    /// <summary>
    /// Built once when the class initializes; Identifier uses it to drop accents before its ASCII
    /// filter.
    /// </summary>
    private static readonly Dictionary<char, char> Fold = BuildFold();

    /// <summary>
    /// Backslashes are escaped first so the ones added for quotes and newlines are not doubled;
    /// carriage returns are removed, not escaped.
    /// </summary>
    private static string Quote(string s) =>
        "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "") + "\"";

    /// <summary>
    /// Prim names carry Cyrillic as readily as Latin, and spaces, and dollar
    /// signs. The first character is the strict one: a prim path is the same
    /// grammar as a C identifier, and starting with a digit is refused on every
    /// platform at once.
    /// </summary>
    public static string Identifier(string name)
    {
        // Each character is folded, then kept only if it is an ASCII letter, digit or underscore;
        // anything else, including letters with no entry in Fold, becomes an underscore. Example:
        // "3. Etaj Ș" becomes "3__Etaj_S", collapses to "3_Etaj_S", and the leading digit gives
        // "_3_Etaj_S". A name reduced to nothing, such as one made only of non-ASCII letters,
        // becomes "Prim".
        var sb = new StringBuilder();
        foreach (char c in name)
        {
            char ch = Fold.TryGetValue(c, out char f) ? f : c;
            sb.Append(ch < 128 && (char.IsLetterOrDigit(ch) || ch == '_') ? ch : '_');
        }
        string s = Regex.Replace(sb.ToString(), "_+", "_").Trim('_');
        if (s.Length == 0) s = "Prim";
        return char.IsDigit(s[0]) ? "_" + s : s;
    }

    /// <summary>Two prims may not share a name in the same parent.</summary>
    private sealed class Names
    {
        private readonly HashSet<string> _taken = [];
        public string Of(string name)
        {
            string baseName = Identifier(name);
            string candidate = baseName;
            // The first request gets the bare name, later ones _2, _3 and so on: "Wall" three
            // times gives Wall, Wall_2, Wall_3. A suffixed candidate that is already taken, for
            // instance by a prim really named "Wall_2", is skipped for the next number.
            for (int n = 2; !_taken.Add(candidate); n++) candidate = $"{baseName}_{n}";
            return candidate;
        }
    }

    /// <summary>
    /// The accents that share their letter, to that letter with the mark
    /// dropped. Without this, "Éïș" is nothing but underscores, which reads as
    /// no name at all.
    /// </summary>
    private static Dictionary<char, char> BuildFold()
    {
        // Each listed accented letter maps to its base letter with case kept; unlisted characters
        // pass through to Identifier's filter unchanged.
        var map = new Dictionary<char, char>();
        void Add(string from, char to) { foreach (char c in from) map[c] = to; }
        Add("ăâàáäãåā", 'a'); Add("ĂÂÀÁÄÃÅĀ", 'A');
        Add("îìíïī", 'i'); Add("ÎÌÍÏĪ", 'I');
        Add("șşśš", 's'); Add("ȘŞŚŠ", 'S');
        Add("țţť", 't'); Add("ȚŢŤ", 'T');
        Add("èéêëēę", 'e'); Add("ÈÉÊËĒĘ", 'E');
        Add("òóôöõøō", 'o'); Add("ÒÓÔÖÕØŌ", 'O');
        Add("ùúûüū", 'u'); Add("ÙÚÛÜŪ", 'U');
        Add("çćč", 'c'); Add("ÇĆČ", 'C');
        Add("ñń", 'n'); Add("ÑŃ", 'N');
        Add("žźż", 'z'); Add("ŽŹŻ", 'Z');
        Add("ýÿ", 'y'); Add("Ý", 'Y');
        Add("ďđ", 'd'); Add("ĎĐ", 'D');
        Add("łľ", 'l'); Add("ŁĽ", 'L');
        Add("řŕ", 'r'); Add("ŘŔ", 'R');
        Add("ğ", 'g'); Add("Ğ", 'G');
        return map;
    }

    private static string Text(MeshScene scene)
    {
        var o = new StringBuilder();
        // The project's identifier names the root prim, the defaultPrim, and the first component
        // of every material path.
        string root = Identifier(scene.Project);
        o.Append("#usda 1.0\n(\n");
        o.Append($"    defaultPrim = {Quote(root)}\n");
        o.Append("    doc = \"Zensaren\"\n");
        o.Append("    metersPerUnit = 1\n");
        // Z up with one unit per metre; coordinates are written as given, with no axis swap or
        // scaling.
        o.Append("    upAxis = \"Z\"\n");
        o.Append(")\n\n");
        o.Append($"def Xform {Quote(root)} (\n    kind = \"assembly\"\n)\n{{\n");
        var (ox, oy, oz) = scene.RootOffset;
        // The translate op and its order are written only for a non-zero offset, so an unmoved
        // root carries no transform.
        if (ox != 0 || oy != 0 || oz != 0)
        {
            o.Append($"    double3 xformOp:translate = ({MeshMath.F(ox)}, {MeshMath.F(oy)}, {MeshMath.F(oz)})\n");
            o.Append("    uniform token[] xformOpOrder = [\"xformOp:translate\"]\n");
        }

        // Material names get their own Names, and materialPaths is filled in scene index order so
        // that a part's Material index finds its binding path.
        var materialNames = new Names();
        var materialPaths = new List<string>();

        o.Append("\n    def Scope \"Materials\"\n    {\n");
        // Both maps are keyed by material index. Paths come from MapFiles: material 2 named "Brick
        // wall" with a PNG normal map gives textures/Brick_wall_2_normal.png, and a color map
        // drops the kind suffix.
        var colorFiles = TextureFiles(scene).ToDictionary(t => t.Material, t => t.Path);
        var normalFiles = MapFiles(scene).Where(t => t.Kind == "normal").ToDictionary(t => t.Material, t => t.Path);
        for (int i = 0; i < scene.Materials.Count; i++)
        {
            var m = scene.Materials[i];
            string name = materialNames.Of(m.Name);
            string path = $"/{root}/Materials/{name}";
            materialPaths.Add(path);
            // displayName keeps the original text, since the prim name may have been changed by
            // Identifier or a numeric suffix.
            o.Append($"        def Material {Quote(name)} (\n            displayName = {Quote(m.Name)}\n        )\n        {{\n");
            o.Append($"            token outputs:surface.connect = <{path}/Surface.outputs:surface>\n");
            if (m.Category is not null) o.Append($"            custom string zensaren:category = {Quote(m.Category)}\n");
            o.Append("\n            def Shader \"Surface\"\n            {\n");
            o.Append("                uniform token info:id = \"UsdPreviewSurface\"\n");
            // A material with a color map has its diffuse connected to the Image shader; otherwise
            // its RGB, passed through GltfWriter.Linear, is written as a constant.
            if (colorFiles.TryGetValue(i, out string? file))
                o.Append($"                color3f inputs:diffuseColor.connect = <{path}/Image.outputs:rgb>\n");
            else
                o.Append($"                color3f inputs:diffuseColor = ({MeshMath.F(GltfWriter.Linear(m.R))}, {MeshMath.F(GltfWriter.Linear(m.G))}, {MeshMath.F(GltfWriter.Linear(m.B))})\n");
            var look = m.Pbr;
            if (look.Emissive is { } er)
            {
                var (r, g, b) = MeshScene.Rgb(er);
                // The emissive colour is multiplied by the strength, but never by less than 1, so
                // a strength below 1 leaves the colour unscaled.
                float k = (float)Math.Max(1, look.EmissiveStrength);
                o.Append($"                color3f inputs:emissiveColor = ({MeshMath.F(GltfWriter.Linear(r) * k)}, {MeshMath.F(GltfWriter.Linear(g) * k)}, {MeshMath.F(GltfWriter.Linear(b) * k)})\n");
            }
            // An IOR within 1e-6 of 1.5 is left out; any other value is written.
            if (Math.Abs(look.Ior - 1.5) > 1e-6)
                o.Append($"                float inputs:ior = {MeshMath.F((float)look.Ior)}\n");
            o.Append($"                float inputs:metallic = {MeshMath.F((float)look.Metalness)}\n");
            // Opacity is written only when alpha is below 1.
            if (m.Alpha < 1) o.Append($"                float inputs:opacity = {MeshMath.F(m.Alpha)}\n");
            o.Append($"                float inputs:roughness = {MeshMath.F((float)look.Roughness)}\n");
            if (normalFiles.ContainsKey(i)) o.Append($"                normal3f inputs:normal.connect = <{path}/Normal.outputs:rgb>\n");
            o.Append("                token outputs:surface\n");
            o.Append("            }\n");
            if (normalFiles.TryGetValue(i, out string? normalFile))
            {
                float strength = (float)look.NormalStrength;
                o.Append("\n            def Shader \"Normal\"\n            {\n");
                o.Append("                uniform token info:id = \"UsdUVTexture\"\n");
                o.Append($"                asset inputs:file = @{normalFile}@\n");
                // Linear data, not sRGB: the texel is a direction, not a colour.
                o.Append("                token inputs:sourceColorSpace = \"raw\"\n");
                // Scale by the strength and rescale 0..1 back to -1..1.
                o.Append($"                float4 inputs:scale = ({MeshMath.F(2 * strength)}, {MeshMath.F(2 * strength)}, 2, 1)\n");
                // With strength s, a texel t in 0..1 becomes 2st - s = s(2t - 1) on x and y, and
                // 2t - 1 on z; for s = 0.5 and t = 1 that is 0.5 on x and y and 1 on z.
                o.Append($"                float4 inputs:bias = ({MeshMath.F(-strength)}, {MeshMath.F(-strength)}, -1, 0)\n");
                o.Append($"                float2 inputs:st.connect = <{path}/St.outputs:result>\n");
                o.Append($"                token inputs:wrapS = \"repeat\"\n                token inputs:wrapT = \"repeat\"\n");
                o.Append($"                float3 outputs:rgb\n");
                o.Append("            }\n");
                // Both texture shaders read one St primvar reader; it is written here only when no
                // Image shader follows, because the colour branch writes its own, so each material
                // defines St at most once.
                if (!colorFiles.ContainsKey(i))
                {
                    o.Append("\n            def Shader \"St\"\n            {\n");
                    o.Append("                uniform token info:id = \"UsdPrimvarReader_float2\"\n");
                    o.Append("                string inputs:varname = \"st\"\n                float2 outputs:result\n");
                    o.Append("            }\n");
                }
            }
            if (colorFiles.TryGetValue(i, out string? colorFile))
            {
                o.Append("\n            def Shader \"Image\"\n            {\n");
                o.Append("                uniform token info:id = \"UsdUVTexture\"\n");
                o.Append($"                asset inputs:file = @{colorFile}@\n");
                o.Append($"                float2 inputs:st.connect = <{path}/St.outputs:result>\n");
                o.Append($"                token inputs:wrapS = \"repeat\"\n                token inputs:wrapT = \"repeat\"\n");
                o.Append($"                float3 outputs:rgb\n");
                o.Append("            }\n");
                o.Append("\n            def Shader \"St\"\n            {\n");
                o.Append("                uniform token info:id = \"UsdPrimvarReader_float2\"\n");
                o.Append("                string inputs:varname = \"st\"\n                float2 outputs:result\n");
                o.Append("            }\n");
            }
            o.Append("        }\n");
        }
        // "Edges" is reserved after all material names, so a scene material already named Edges
        // keeps its name and the edge material becomes Edges_2.
        string edgePath = "/" + root + "/Materials/" + materialNames.Of("Edges");
        // Six floats make one segment: two points of three coordinates each. Element uses the same
        // threshold before writing curves.
        bool edges = scene.Groups.Any(g => g.Elements.SelectMany(x => x.Flatten()).Any(e => e.Edges.Length >= 6));
        if (edges)
        {
            // The prim name is the last path component, exactly as reserved above.
            o.Append($"        def Material {Quote(edgePath[(edgePath.LastIndexOf('/') + 1)..])}\n        {{\n");
            o.Append($"            token outputs:surface.connect = <{edgePath}/Surface.outputs:surface>\n");
            o.Append("\n            def Shader \"Surface\"\n            {\n                uniform token info:id = \"UsdPreviewSurface\"\n                color3f inputs:diffuseColor = (0, 0, 0)\n                token outputs:surface\n            }\n        }\n");
        }
        o.Append("    }\n");

        var group = new Names(); group.Of("Materials"); // That name is taken.
        // Reserving "Materials" in this Names keeps the building prim from clashing with the
        // Materials scope under the same root.
        o.Append($"\n    def Xform {Quote(group.Of(scene.Building))} (\n        displayName = {Quote(scene.Building)}\n    )\n    {{\n");
        var floors = new Names();
        foreach (var g in scene.Groups)
        {
            o.Append($"        def Xform {Quote(floors.Of(g.Name))} (\n            displayName = {Quote(g.Name)}\n        )\n        {{\n");
            o.Append($"            custom string zensaren:globalId = {Quote(g.GlobalId)}\n");
            o.Append($"            custom string zensaren:ifcClass = {Quote(g.IfcClass)}\n");
            // Elevation is recorded as custom data only; the group Xform gets no translate from
            // it.
            o.Append($"            custom double zensaren:elevation = {MeshMath.F(g.Elevation)}\n");
            var kids = new Names();
            foreach (var e in g.Elements) Element(o, scene, e, kids, materialPaths, edgePath, "            ");
            o.Append("        }\n");
        }
        o.Append("    }\n}\n");
        return o.ToString();
    }

    private static void Element(
        StringBuilder o, MeshScene scene, MeshElement e, Names siblings,
        List<string> materialPaths, string edgePath, string indent)
    {
        // siblings belongs to the parent, so this prim's name is unique among the parent's meshes,
        // curves and child elements.
        o.Append($"\n{indent}def Xform {Quote(siblings.Of(e.Name))} (\n{indent}    displayName = {Quote(e.Name)}\n{indent})\n{indent}{{\n");
        o.Append($"{indent}    custom string zensaren:globalId = {Quote(e.GlobalId)}\n");
        o.Append($"{indent}    custom string zensaren:ifcClass = {Quote(e.IfcClass)}\n");
        if (e.Type is not null) o.Append($"{indent}    custom string zensaren:type = {Quote(e.Type)}\n");
        // Part meshes, the Edges curve and child elements share one Names, so two parts with the
        // same material become, for example, Concrete and Concrete_2.
        var names = new Names();
        foreach (var p in e.Parts)
            Mesh(o, names.Of(scene.Materials[p.Material].Name), p,
                materialPaths[p.Material], indent + "    ");
        if (e.Edges.Length >= 6)
            Curves(o, names.Of("Edges"), e.Edges, edgePath, indent + "    ");
        // A null child list is treated as empty.
        foreach (var child in e.Children ?? new List<MeshElement>())
            Element(o, scene, child, names, materialPaths, edgePath, indent + "    ");
        o.Append($"{indent}}}\n");
    }

    private static void Points(StringBuilder o, string type, string name, float[] xyz, string indent, string? meta = null)
    {
        o.Append($"{indent}{type} {name} = [");
        // Only whole triples are written, so up to two trailing floats are skipped; meta, when
        // given, becomes a metadata block after the array.
        for (int i = 0; i + 2 < xyz.Length; i += 3)
        {
            if (i > 0) o.Append(", ");
            o.Append('(').Append(MeshMath.F(xyz[i])).Append(", ").Append(MeshMath.F(xyz[i + 1])).Append(", ").Append(MeshMath.F(xyz[i + 2])).Append(')');
        }
        o.Append(']');
        if (meta is not null) o.Append(" (\n").Append(indent).Append("    ").Append(meta).Append('\n').Append(indent).Append(')');
        o.Append('\n');
    }

    private static void Extent(StringBuilder o, float[] xyz, string indent)
    {
        var (lo, hi) = MeshMath.Bounds(xyz);
        o.Append($"{indent}float3[] extent = [({MeshMath.F(lo[0])}, {MeshMath.F(lo[1])}, {MeshMath.F(lo[2])}), ({MeshMath.F(hi[0])}, {MeshMath.F(hi[1])}, {MeshMath.F(hi[2])})]\n");
    }

    private static void Mesh(StringBuilder o, string name, MeshPart p, string material, string indent)
    {
        string body = indent + "    ";
        o.Append($"\n{indent}def Mesh {Quote(name)} (\n{body}prepend apiSchemas = [\"MaterialBindingAPI\"]\n{indent})\n{indent}{{\n");
        Extent(o, p.Positions, body);
        o.Append($"{body}int[] faceVertexCounts = [");
        // Every face is a triangle, so the counts array holds Indices.Length / 3 entries of 3.
        for (int t = 0; t < p.Indices.Length / 3; t++) o.Append(t > 0 ? ", 3" : "3");
        o.Append("]\n");
        o.Append($"{body}int[] faceVertexIndices = [");
        for (int i = 0; i < p.Indices.Length; i++) { if (i > 0) o.Append(", "); o.Append(p.Indices[i]); }
        o.Append("]\n");
        o.Append($"{body}rel material:binding = <{material}>\n");
        // Normals and UVs use vertex interpolation, one value per point, indexed like the points.
        Points(o, "normal3f[]", "normals", p.Normals, body, "interpolation = \"vertex\"");
        o.Append($"{body}uniform token orientation = \"rightHanded\"\n");
        Points(o, "point3f[]", "points", p.Positions, body);
        if (p.Uvs is { } uv)
        {
            o.Append($"{body}texCoord2f[] primvars:st = [");
            for (int i = 0; i + 1 < uv.Length; i += 2)
                { if (i > 0) o.Append(", "); o.Append($"({MeshMath.F(uv[i])}, {MeshMath.F(uv[i + 1])})"); }
            o.Append($"] (\n{body}    interpolation = \"vertex\"\n{body})\n");
        }
        o.Append($"{body}uniform token subdivisionScheme = \"none\"\n");
        o.Append($"{indent}}}\n");
    }

    private static void Curves(StringBuilder o, string name, float[] segments, string material, string indent)
    {
        string body = indent + "    ";
        o.Append($"\n{indent}def BasisCurves {Quote(name)} (\n{body}prepend apiSchemas = [\"MaterialBindingAPI\"]\n{indent})\n{indent}{{\n");
        o.Append($"{body}uniform token type = \"linear\"\n");
        o.Append($"{body}int[] curveVertexCounts = [");
        // Each 6-float segment becomes its own two-point linear curve.
        for (int s = 0; s < segments.Length / 6; s++) o.Append(s > 0 ? ", 2" : "2");
        o.Append("]\n");
        Extent(o, segments, body);
        o.Append($"{body}rel material:binding = <{material}>\n");
        Points(o, "point3f[]", "points", segments, body);
        // Every edge has one width, 0.005 units, which is 5 mm since the layer sets metersPerUnit
        // to 1.
        o.Append($"{body}float[] widths = [0.005] (\n{body}    interpolation = \"constant\"\n{body})\n");
        o.Append($"{indent}}}\n");
    }

    /// <summary>
    /// Lookup table for the standard reflected CRC-32 polynomial 0xEDB88320, one entry per byte
    /// value, built once.
    /// </summary>
    private static readonly uint[] Crc = Enumerable.Range(0, 256).Select(n =>
    {
        uint c = (uint)n;
        for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    private static uint Crc32(ReadOnlySpan<byte> data)
    {
        // Starts from all ones, folds in one byte per table lookup and inverts at the end, so
        // empty input yields 0.
        uint c = 0xFFFFFFFF;
        foreach (byte b in data) c = Crc[(c ^ b) & 0xFF] ^ (c >> 8);
        return c ^ 0xFFFFFFFF;
    }
}
