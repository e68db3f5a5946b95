namespace Zensavex.App.Controls;

/// <summary>
/// The fixed, closed eight-colour lane palette.
/// </summary>
internal static class LanePalette
{
    /// <summary>For a 0-based colorIndex (wrapped into [0, 8); negative maps to the first colour), returns its hex string.</summary>
    public static string HexFor(int colorIndex)
    {
        // A negative index would give a negative remainder and an out-of-range lookup, so it falls
        // back to the first colour.
        if (colorIndex < 0)
        {
            return Colors[0];
        }

        // Modulo keeps any non-negative index inside the palette, so 9 maps to 9 % 8 = 1 and lanes
        // reuse colours cyclically.
        return Colors[colorIndex % Colors.Count];
    }

    public static readonly IReadOnlyList<string> Colors = new[]
    {
        "#2188ff",
        "#28a745",
        "#fb8532",
        "#8957e5",
        "#39c5cf",
        "#ec6cb9",
        "#e3b341",
        "#d73a49",
    };
}
