using System.Linq;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Zensavex.App.Services;
using Zensavex.App.ViewModels;
using TextMateSharp.Grammars;

namespace Zensavex.App.Views;

/// <summary>
/// Turns a diff line's text into Avalonia inline runs — syntax-highlighted by the
/// TextMate grammar when one is available, with intra-line word-diff spans layered
/// on top. Pure conversion: no control state, so it is shared by the unified and
/// side-by-side diff previews (the foreground brushes travel inside the returned
/// list).
/// </summary>
internal static class DiffInlineBuilder
{
    /// <summary>
    /// Builds a gutter run; removed/added lines get the removed/added background
    /// and the changed foreground. Other lines keep the inherited colours.
    /// </summary>
    public static Run GutterRun(string text, DiffLineKind? kind,
        IBrush addedBg, IBrush removedBg, IBrush changedForeground)
    {
        var run = new Run(text);
        var background = kind == DiffLineKind.Added ? addedBg
                       : kind == DiffLineKind.Removed ? removedBg : null;
        if (background != null)
        {
            run.Background = background;
            run.Foreground = changedForeground;
        }
        return run;
    }

    /// <summary>
    /// Appends the highlighted text for one diff line. <paramref name="grammar"/>/<paramref name="highlighter"/>
    /// may be null (no highlighting); <paramref name="state"/> is the TextMate parser
    /// state carried across lines and mutated in place; it is reset to null on
    /// hunk header, meta and truncation lines.
    /// </summary>
    public static void AppendLine(InlineCollection target, DiffLine line, IGrammar? grammar,
        DiffSyntaxHighlighter? highlighter, ref IStateStack? state,
        IBrush? lineBg, IBrush primary, IBrush wordBg)
    {
        var text = line.Text;
        IReadOnlyList<(string Text, IBrush? Foreground)>? fragments = null;

        // These lines carry no source code, so they are drawn unhighlighted and clear the grammar
        // state.
        if (line.Kind is DiffLineKind.Hunk or DiffLineKind.Meta)
        {
            // No real source: reset so the next hunk tokenises from a clean state.
            state = null;
            AppendSegments(target, text, null, line.WordDiffs, lineBg, primary, wordBg);
            return;
        }

        if (grammar != null && highlighter != null)
        {
            var tokens = highlighter.Tokenize(text, grammar, ref state);
            // Tokens are used only when their joined text is a prefix of the line; any other
            // mismatch falls back to plain primary colouring rather than misplacing colours.
            if (tokens.Count > 0 &&
                text.StartsWith(string.Concat(tokens.Select(part => part.Text)),
                    StringComparison.Ordinal))
                fragments = tokens;
        }

        AppendSegments(target, text, fragments, line.WordDiffs, lineBg, primary, wordBg);
    }

    /// <summary>
    /// Splits text into runs covering it exactly. Each position takes its token
    /// (syntax) foreground — <paramref name="primary"/> where there is none or the
    /// tokens run short — and its background is <paramref name="wordBg"/> inside a
    /// word-diff span, otherwise <paramref name="lineBg"/> (none when null).
    /// </summary>
    private static void AppendSegments(InlineCollection target, string text,
        IReadOnlyList<(string Text, IBrush? Foreground)>? fragments, IReadOnlyList<WordSpan> wordDiffs,
        IBrush? lineBg, IBrush primary, IBrush wordBg)
    {
        // An empty line still gets one empty run so the row keeps its line background and height.
        if (text.Length == 0)
        {
            var emptyRun = new Run(string.Empty) { Foreground = primary };
            if (lineBg != null)
                emptyRun.Background = lineBg;
            target.Add(emptyRun);
            return;
        }

        // Colours are resolved per character first, so token boundaries and word-diff boundaries
        // can split runs independently.
        var foregrounds = new IBrush[text.Length];
        if (fragments == null)
        {
            Array.Fill(foregrounds, primary);
        }
        else
        {
            var position = 0;
            foreach (var (fragmentText, foreground) in fragments)
            {
                var tokenBrush = foreground ?? primary;
                // Tokens longer than the text are cut off at its end rather than overrunning the
                // array.
                for (var i = 0; i < fragmentText.Length && position < foregrounds.Length; i++)
                    foregrounds[position++] = tokenBrush;
            }
            // Characters beyond the tokens get primary, e.g. 10 chars with tokens covering 7 leave
            // the last 3 primary.
            while (position < foregrounds.Length)
                foregrounds[position++] = primary;
        }

        var inWordSpan = new bool[text.Length];
        if (wordBg != null)
        {
            foreach (var span in wordDiffs)
            {
                // Spans are clamped to the text, so a span starting at -2 with length 5 marks only
                // indexes 0 to 2.
                for (int i = Math.Max(0, span.Start),
                         end = Math.Min(text.Length, span.Start + span.Length); i < end; i++)
                    inWordSpan[i] = true;
            }
        }

        int runStart = 0;
        // Runs close when foreground or word-span membership changes; the i == text.Length case
        // flushes the final run.
        for (var i = 1; i <= text.Length; i++)
        {
            // Brushes are compared by reference, so equal-looking but distinct brush instances
            // still start a new run.
            if (i == text.Length || foregrounds[i] != foregrounds[runStart] ||
                inWordSpan[i] != inWordSpan[runStart])
            {
                var run = new Run(text.Substring(runStart, i - runStart))
                {
                    Foreground = foregrounds[runStart]
                };
                var background = inWordSpan[runStart] ? wordBg : lineBg;
                if (background != null)
                    run.Background = background;
                target.Add(run);
                runStart = i;
            }
        }
    }
}
