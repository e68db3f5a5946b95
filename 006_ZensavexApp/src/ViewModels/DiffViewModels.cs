/*
 * Defines the data a diff view works with: hunks holding old and new line ranges plus their lines,
 * lines carrying a kind, optional line numbers, word spans, gap expanders and per-view row
 * indices, and requests to expand a gap in a chosen direction. DiffLine exposes most of its state
 * through internal setters, so it is filled in after construction by code in the same assembly.
 * Classify turns raw git diff text into line kinds by prefix.
 */
namespace Zensavex.App.ViewModels;

using Zensavex.Domain.Enums;

public sealed record DiffExpandRequest(int GapIndex, DiffExpandDirection Direction);

public sealed record DiffContentSource(
    string Rev,
    string RelativePath,
    WhitespaceMode Whitespace = WhitespaceMode.None);

public sealed record DiffExpanderSegment(
    int Start,
    int Length,
    DiffExpandDirection Direction);

/// <summary>
/// Exposes the gap index and segment list exactly as passed in, as read-only properties.
/// </summary>
public sealed class DiffExpanderInfo(int gapIndex, IReadOnlyList<DiffExpanderSegment> segments)
{
    public int GapIndex => gapIndex;
    public IReadOnlyList<DiffExpanderSegment> Segments => segments;
}

public sealed class DiffHunk
{
    public DiffHunk(
        int oldStart,
        int oldCount,
        int newStart,
        int newCount,
        string? contextHeader,
        IReadOnlyList<DiffLine> lines)
    {
        OldStart = oldStart;
        OldCount = oldCount;
        NewStart = newStart;
        NewCount = newCount;
        ContextHeader = contextHeader;
        Lines = lines;
    }

    public int OldStart { get; }
    public int OldCount { get; }
    public int NewStart { get; }
    public int NewCount { get; }
    public string? ContextHeader { get; }
    public IReadOnlyList<DiffLine> Lines { get; }
}

public sealed class DiffHunkActionViewModel(int index, string header)
{
    public int Index { get; } = index;
    public string Header { get; } = header;
    /// <summary>
    /// Index is zero-based while the label is one-based, so index 0 shows as "Hunk 1".
    /// </summary>
    public string Label => $"Hunk {Index + 1}";
}

public sealed class DiffLine
{
    public DiffLine(string text, DiffLineKind kind)
    {
        Text = text;
        Kind = kind;
        // Starts with an empty list rather than null, so callers can enumerate word spans before
        // any are assigned.
        WordDiffs = Array.Empty<WordSpan>();
    }

    public string Text { get; }
    public DiffLineKind Kind { get; }
    public int? OldLineNumber { get; internal set; }
    public int? NewLineNumber { get; internal set; }
    public IReadOnlyList<WordSpan> WordDiffs { get; internal set; }
    public DiffExpanderInfo? Expander { get; internal set; }

    /// <summary>
    /// Row index assigned by the Unified flat row list, or -1 when this line
    /// has no row in the current view.
    /// </summary>
    public int UnifiedRowIndex { get; internal set; } = -1;

    /// <summary>Row index assigned by the SideBySide old-side row list.</summary>
    public int LeftRowIndex { get; internal set; } = -1;

    /// <summary>Row index assigned by the SideBySide new-side row list.</summary>
    public int RightRowIndex { get; internal set; } = -1;
}

public sealed class DiffLineViewModel(string text, DiffLineKind kind)
{
    public string Text { get; } = text;
    public DiffLineKind Kind { get; } = kind;

    /// <summary>
    /// Checks run in order and the first match wins. The "+++" and "---" checks come before the
    /// single "+" and "-" checks, so "--- a/file" becomes Meta while "-foo" becomes Removed. An
    /// empty or unmatched line falls through to Context.
    /// </summary>
    public static DiffLineKind Classify(string line)
    {
        if (line.StartsWith("diff --git", StringComparison.Ordinal) ||
            line.StartsWith("index ", StringComparison.Ordinal) ||
            line.StartsWith("+++", StringComparison.Ordinal) ||
            line.StartsWith("---", StringComparison.Ordinal) ||
            line.StartsWith("new file mode", StringComparison.Ordinal) ||
            line.StartsWith("deleted file mode", StringComparison.Ordinal) ||
            line.StartsWith("similarity index", StringComparison.Ordinal) ||
            line.StartsWith("rename from", StringComparison.Ordinal) ||
            line.StartsWith("rename to", StringComparison.Ordinal))
        {
            return DiffLineKind.Meta;
        }
        // A hunk header such as "@@ -1,3 +1,4 @@" is caught here before the added and removed
        // checks run.
        if (line.StartsWith("@@", StringComparison.Ordinal)) return DiffLineKind.Hunk;
        if (line.StartsWith("+", StringComparison.Ordinal)) return DiffLineKind.Added;
        if (line.StartsWith("-", StringComparison.Ordinal)) return DiffLineKind.Removed;
        return DiffLineKind.Context;
    }
}
