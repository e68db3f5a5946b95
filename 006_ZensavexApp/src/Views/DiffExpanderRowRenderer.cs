using Avalonia;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

/// <summary>
/// Renders a diff expander row – unchanged context with clickable expander
/// words – into a logical line's inline collection, and hit-tests clicks back
/// into an <see cref="DiffExpandRequest"/>. Shared by the unified and
/// side-by-side diff previews so both offer identical expanders.
/// </summary>
internal static class DiffExpanderRowRenderer
{
    /// <summary>
    /// Writes an expander row's text, drawing every clickable word
    /// (<see cref="DiffExpanderInfo.Segments"/>) in link colour and the rest of the
    /// text muted. <paramref name="rowBg"/>, when set, becomes the background of
    /// every run.
    /// </summary>
    public static void Append(InlineCollection target, DiffLine line, IBrush linkBrush, IBrush mutedBrush, IBrush? rowBg)
    {
        // Empty parts add no run, so a segment at offset zero or ending at the text's end leaves
        // no empty muted run beside it.
        void AddRun(string part, IBrush foreground)
        {
            if (part.Length == 0) return;
            var run = new Run(part) { Foreground = foreground };
            if (rowBg != null)
                run.Background = rowBg;
            target.Add(run);
        }

        var text = line.Text;
        var segments = line.Expander?.Segments;
        if (segments == null || segments.Count == 0)
        {
            AddRun(text, mutedBrush);
            return;
        }

        // Segments are taken in order with no sorting; each muted gap runs from the previous
        // segment's end to this segment's start.
        var cursor = 0;
        foreach (var segment in segments)
        {
            AddRun(text[cursor..segment.Start], mutedBrush);
            AddRun(text.Substring(segment.Start, segment.Length), linkBrush);
            cursor = segment.Start + segment.Length;
        }
        // The tail after the last segment stays muted; when the last segment ends at the text's
        // end it is empty and skipped.
        AddRun(text[cursor..], mutedBrush);
    }

    /// <summary>
    /// Hit-tests a click inside a rendered document. <paramref name="rows"/> are the
    /// visual rows in document order – exactly one per text line the
    /// <paramref name="layout"/> produced; a count mismatch yields no hit.
    /// </summary>
    public static DiffExpandRequest? HitTest(TextLayout layout, Point position,
        IReadOnlyList<DiffLine> rows)
    {
        if (position.X < 0 || position.Y < 0)
            return null;

        // Rows are indexed by text line, so unequal counts would map a click to the wrong row.
        if (layout.TextLines.Count != rows.Count)
            return null;   // desynced snapshot

        var lineIndex = 0;
        var y = 0.0;
        // Walks down the stacked line heights until the click's Y falls inside a line; a click
        // below the last line leaves the index past the end.
        while (lineIndex < layout.TextLines.Count &&
               position.Y >= y + layout.TextLines[lineIndex].Height)
        {
            y += layout.TextLines[lineIndex].Height;
            lineIndex++;
        }
        if (lineIndex >= rows.Count || rows[lineIndex]?.Expander is not { } expander)
            return null;

        var textLine = layout.TextLines[lineIndex];
        // Clicks right of the text would otherwise snap to the last character and could trigger a
        // trailing expander word.
        if (position.X > textLine.WidthIncludingTrailingWhitespace)
            return null;

        // Subtracting the line's first source index turns the document-wide hit into a column
        // within this row, matching segment offsets.
        var column = textLine.GetCharacterHitFromDistance(position.X).FirstCharacterIndex
                     - textLine.FirstTextSourceIndex;
        foreach (var segment in expander.Segments)
        {
            // Segment ends are exclusive: a segment at 4 with length 3 covers columns 4 to 6.
            if (column >= segment.Start && column < segment.Start + segment.Length)
                return new DiffExpandRequest(expander.GapIndex, segment.Direction);
        }
        return null;
    }
}
