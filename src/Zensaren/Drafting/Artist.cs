namespace Zensaren.Drafting;

/// <summary>Who draws a kind of tag in the booked set: its member there is the kind's own name.</summary>
public static class Artist
{
    public static string Member(string kind) => kind;
}
