namespace Zensavex.App.Controls;

/// <summary>
/// Swatch palette for the graph lanes; duller than a rainbow so the lanes read as one background
/// system.
/// </summary>
internal static class LanePalette
{
    // Accent swatches; duller than a rainbow so the lanes read as one background system.
    // Slot 0 is the primary blue.
    public static readonly IReadOnlyList<string> Colors =
    [
        "#2188ff", "#28a745", "#fb8532", "#8957e5",
        "#39c5cf", "#ec6cb9", "#e3b341", "#d73a49",
    ];

    /// <summary>
    /// Negative indices fall back to slot 0; others wrap, so index 9 maps to "#28a745".
    /// </summary>
    public static string HexFor(int colorIndex) => colorIndex < 0 ? Colors[0] : Colors[colorIndex % Colors.Count];
}
