namespace ParquetFormat;

/// <summary>One column of a flat Parquet file, its rows joined across row groups in the one
/// array of its physical type; the others stay null. Nulls of an optional numeric column
/// arrive as 0 or false (only strings keep theirs).</summary>
public sealed class ParquetColumn(string name)
{
    public string Name { get; } = name;

    /// <summary>An INT32 column declared INT_8 or UINT_8: its values are bytes.</summary>
    public bool Byte { get; set; }

    public bool[]? Bools { get; set; }
    public int[]? Ints { get; set; }
    public long[]? Longs { get; set; }
    public float[]? Floats { get; set; }
    public double[]? Doubles { get; set; }
    public string?[]? Strings { get; set; }
}
