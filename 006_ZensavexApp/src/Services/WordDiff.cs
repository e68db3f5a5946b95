using Zensavex.App.ViewModels;

namespace Zensavex.App.Services;

// Written from its caller (DiffParser.ApplyWordDiff): the changed words between a removed line and
// the added line paired with it, as spans of each side.
internal static class WordDiff
{
    // Lines longer than this are not word-diffed (the LCS table grows with the product of tokens).
    const int MaxTokens = 400;

    /// <summary>
    /// Splits both lines into words, whitespace runs and single punctuation characters, matches
    /// them by longest common subsequence, and returns the unmatched runs: Removed spans of
    /// <paramref name="removed"/> and Added spans of <paramref name="added"/>. Identical lines, or
    /// lines with nothing in common, give no spans (the whole line is already marked).
    /// </summary>
    public static (IReadOnlyList<WordSpan> Removed, IReadOnlyList<WordSpan> Added) Compute(string removed, string added)
    {
        if (string.Equals(removed, added, StringComparison.Ordinal))
        {
            return ([], []);
        }
        var a = Tokenize(removed);
        var b = Tokenize(added);
        if (a.Count > MaxTokens || b.Count > MaxTokens)
        {
            return ([], []);
        }
        var lcs = new int[a.Count + 1, b.Count + 1];
        for (var i = a.Count - 1; i >= 0; i--)
        {
            for (var j = b.Count - 1; j >= 0; j--)
            {
                lcs[i, j] = Same(removed, a[i], added, b[j])
                    ? lcs[i + 1, j + 1] + 1
                    : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);
            }
        }
        if (lcs[0, 0] == 0)
        {
            return ([], []);
        }
        var removedSpans = new List<WordSpan>();
        var addedSpans = new List<WordSpan>();
        int x = 0, y = 0;
        while (x < a.Count || y < b.Count)
        {
            if (x < a.Count && y < b.Count && Same(removed, a[x], added, b[y]))
            {
                x++;
                y++;
            }
            else if (y < b.Count && (x == a.Count || lcs[x, y + 1] >= lcs[x + 1, y]))
            {
                Add(addedSpans, b[y], WordChange.Added);
                y++;
            }
            else
            {
                Add(removedSpans, a[x], WordChange.Removed);
                x++;
            }
        }
        return (removedSpans, addedSpans);
    }

    static bool Same(string left, (int Start, int Length) l, string right, (int Start, int Length) r) =>
        l.Length == r.Length && string.CompareOrdinal(left, l.Start, right, r.Start, l.Length) == 0;

    // Adjacent changed tokens merge into one span.
    static void Add(List<WordSpan> spans, (int Start, int Length) token, WordChange change)
    {
        if (spans.Count > 0 && spans[^1].Start + spans[^1].Length == token.Start)
        {
            spans[^1] = spans[^1] with { Length = spans[^1].Length + token.Length };
            return;
        }
        spans.Add(new WordSpan(token.Start, token.Length, change));
    }

    static List<(int Start, int Length)> Tokenize(string text)
    {
        var tokens = new List<(int, int)>();
        var i = 0;
        while (i < text.Length)
        {
            var start = i;
            if (char.IsLetterOrDigit(text[i]) || text[i] == '_')
            {
                while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_')) i++;
            }
            else if (char.IsWhiteSpace(text[i]))
            {
                while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
            }
            else
            {
                i++;
            }
            tokens.Add((start, i - start));
        }
        return tokens;
    }
}
