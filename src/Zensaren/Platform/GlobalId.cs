namespace Zensaren.Platform;

/// <summary>IFC global ids: 22 characters of the IFC base-64 alphabet, the first 0 to 3.</summary>
public static class GlobalId
{
    internal const string Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";

    public static bool IsValid(string id) => id.Length == 22 && id[0] is >= '0' and <= '3' && id.All(Alphabet.Contains);
}
