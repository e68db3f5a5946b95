using System;
using System.Threading;
using Avalonia.Controls.Documents;
using LiveMarkdown.Avalonia;
using Markdig.Syntax.Inlines;

namespace Zensavex.App.Services;

/// <summary>
/// <see cref="LineBreakInlineNode"/> with the soft/hard decision restored:
/// a hard break renders as a <see cref="LineBreak"/>, a soft break as a
/// literal space, so copied text keeps the space between words.
/// </summary>
public sealed class SoftLineBreakInlineNode : InlineNode<LineBreakInline>
{
    /// <summary>
    /// One span is kept for the node's lifetime and refilled on every update, so the parent keeps
    /// holding the same inline.
    /// </summary>
    private readonly Span span = new() { Classes = { "LineBreak" } };

    public override Inline Inline => span;

    protected override bool UpdateCore(
        DocumentNode documentNode,
        LineBreakInline lineBreak,
        in ObservableStringBuilderChangedEventArgs change,
        CancellationToken cancellationToken)
    {
        // Cleared first so repeated updates replace the single child instead of stacking breaks.
        span.Inlines.Clear();

        // A soft break becomes one space, so "a" soft-break "b" reads and copies as "a b".
        span.Inlines.Add(lineBreak.IsHard ? new Avalonia.Controls.Documents.LineBreak() : new Run(" "));
        return true;
    }
}
