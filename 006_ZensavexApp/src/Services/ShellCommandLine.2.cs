using System.Text;

namespace Zensavex.App.Services;

/// <summary>
/// Quote-aware splitting of a user-typed command line into a file name and
/// its arguments. Arguments are passed as tokens, never through a shell
/// string, so quoting here is grouping only.
/// </summary>
internal static class ShellCommandLine
{
    /// <summary>
    /// Whitespace-split tokens; a quoted run (single or double) keeps its
    /// spaces and the quote characters are dropped. An unterminated quote
    /// runs to the end of the text rather than failing the submit.
    /// </summary>
    public static IReadOnlyList<string> Tokenize(string command)
    {
        var tokens = new List<string>();
        var current = new StringBuilder();
        var inToken = false;
        char? quote = null;
        foreach (var c in command)
        {
            // Inside quotes every character, whitespace and the other quote kind included, is kept
            // literally until the matching quote.
            if (quote is { } q)
            {
                if (c == q)
                {
                    quote = null;
                }
                else
                {
                    current.Append(c);
                }

                continue;
            }

            // Quotes can join mid-token: ab"c d"e gives the single token "abc de".
            if (c is '"' or '\'')
            {
                quote = c;
                // Marks a token so that an empty pair, as in a "" b, still yields an empty token.
                inToken = true;
            }
            else if (char.IsWhiteSpace(c))
            {
                if (inToken)
                {
                    tokens.Add(current.ToString());
                    current.Clear();
                    inToken = false;
                }
            }
            else
            {
                current.Append(c);
                inToken = true;
            }
        }

        // Flushes the last token, including one left open by an unterminated quote.
        if (inToken)
        {
            tokens.Add(current.ToString());
        }

        // Empty or whitespace-only input yields an empty list.
        return tokens;
    }
}
