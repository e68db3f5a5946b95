using System.Text;

namespace Zensavex.Git;

/// <summary>
/// Builds an exclusion line that names one exact path.
/// </summary>
/// <remarks>
/// Written into a checkout that is never supposed to show this file again, so a rule that
/// also matches its siblings is damage and one that only partly matches it is no rule at
/// all. A leading slash anchors the rule to the directory holding the ignore file rather
/// than letting it match at any depth, and also keeps a leading `#` or `!` in the name from
/// being read as list syntax. The escapes keep a glob, a character class or a backslash
/// from being read as pattern syntax.
/// </remarks>
internal static class GitIgnoreEscaping
{
    /// <param name="relativePath">Forward-slash relative path; directory prefix assumed by the caller.</param>
    /// <param name="isDirectory">Directory rules use a trailing slash, file rules match both.</param>
    public static string AnchoredLine(string relativePath, bool isDirectory)
    {
        // Null and empty are both rejected; an empty rule would anchor to "/" and match the whole
        // directory.
        if (string.IsNullOrEmpty(relativePath))
        {
            throw new ArgumentException("An exclude rule needs a path.", nameof(relativePath));
        }

        // A line break has no place in this file: the parser treats it as a new rule.
        if (relativePath.IndexOfAny(['\r', '\n', '\0']) >= 0)
        {
            throw new ArgumentException(
                "A name holding a line break can't be written as an exclude rule.",
                nameof(relativePath));
        }

        // Trailing spaces are stripped unless escaped, so each one is written with its own
        // backslash after the rest of the name.
        var trimmed = relativePath.TrimEnd(' ');
        // For example, "a b  " keeps "a b" and counts 2, so the result is "/a b\ \ ".
        var trailingSpaces = relativePath.Length - trimmed.Length;
        // The extra capacity of 8 only sizes the buffer; the builder grows if the escapes need
        // more room.
        var builder = new StringBuilder(relativePath.Length + 8).Append('/');

        foreach (var character in trimmed)
        {
            // Each pattern metacharacter gets one backslash, e.g. "x*[1].txt" becomes
            // "/x\*\[1].txt". A ']' needs no escape once its '[' is escaped.
            if (character is '\\' or '*' or '?' or '[')
            {
                builder.Append('\\');
            }

            builder.Append(character);
        }

        for (var index = 0; index < trailingSpaces; index++)
        {
            builder.Append("\\ ");
        }

        if (isDirectory)
        {
            // Without the slash this would match a FILE with the same name too.
            builder.Append('/');
        }

        return builder.ToString();
    }
}
