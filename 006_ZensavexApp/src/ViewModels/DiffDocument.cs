/*
 * Holds the diff of one file for display: its hunks, the texts for the unified, left and right
 * views, and a row-to-line list for each view. The settable properties carry extra data: an
 * expansion context and the image bytes from before and after the change. HasImageExtension
 * decides from the file extension alone, ignoring case, whether a path is an image, and Empty is
 * one shared instance with no content.
 */
using Zensavex.App.Services;

namespace Zensavex.App.ViewModels;

public sealed class DiffDocument
{
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp"
    };

    /// <summary>
    /// For example, "Logo.PNG" yields ".PNG", which matches because the set ignores case; a path
    /// with no extension yields an empty string and returns false.
    /// </summary>
    public static bool HasImageExtension(string path)
    {
        var extension = Path.GetExtension(path);
        return !string.IsNullOrEmpty(extension) && ImageExtensions.Contains(extension);
    }

    public DiffDocument(
        string filePath,
        bool isBinary,
        IReadOnlyList<DiffHunk> hunks,
        string unifiedText,
        string leftText,
        string rightText,
        IReadOnlyList<DiffLine> unifiedRowToLine,
        IReadOnlyList<DiffLine> leftRowToLine,
        IReadOnlyList<DiffLine> rightRowToLine)
    {
        FilePath = filePath;
        IsBinary = isBinary;
        Hunks = hunks;
        UnifiedText = unifiedText;
        LeftText = leftText;
        RightText = rightText;
        UnifiedRowToLine = unifiedRowToLine;
        LeftRowToLine = leftRowToLine;
        RightRowToLine = rightRowToLine;
    }

    public string FilePath { get; }
    public bool IsBinary { get; }
    public IReadOnlyList<DiffHunk> Hunks { get; }
    public string UnifiedText { get; }
    public string LeftText { get; }
    public string RightText { get; }

    public IReadOnlyList<DiffLine> UnifiedRowToLine { get; }

    public IReadOnlyList<DiffLine> LeftRowToLine { get; }
    public IReadOnlyList<DiffLine> RightRowToLine { get; }
    /// <summary>
    /// Flattens the lines of all hunks in hunk order, recomputed on each enumeration.
    /// </summary>
    public IEnumerable<DiffLine> AllLines => Hunks.SelectMany(h => h.Lines);
    public DiffExpansionContext? Expansion { get; set; }
    public bool IsImage { get; set; }
    public byte[]? BeforeImage { get; set; }
    public byte[]? AfterImage { get; set; }

    /// <summary>
    /// A single shared instance with an empty path, not marked binary, and empty texts and lists.
    /// </summary>
    public static DiffDocument Empty { get; } = new(
        string.Empty, false, Array.Empty<DiffHunk>(), string.Empty, string.Empty, string.Empty,
        Array.Empty<DiffLine>(), Array.Empty<DiffLine>(), Array.Empty<DiffLine>());
}
