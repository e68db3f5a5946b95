using System.Linq;
using System.Text;

namespace Zensavex.Application.Services;

/// <summary>
/// Renders the "Attached files" section a launch prompt for pasted screenshots ends with (spec 005 /
/// FR-017, used by F-022). Pure, so it's asserted without a session.
/// </summary>
/// <remarks>
/// The bullets are absolute image paths the agent reads with its own file tool — the CLIs cannot
/// receive an image any other way, so there is no alternative to point at. Each path is wrapped in
/// double quotes (filenames may contain spaces) and control characters in a name are removed, so a
/// path can't forge a line of its own. The phrasing ("before you start") is what makes an agent
/// actually open the file instead of treating the paths as decoration.
/// </remarks>
public static class PromptAttachmentFormatter
{
    /// <summary>The heading line — exposed so tests and callers can locate it without re-typing the string.</summary>
    public const string Marker = "Attached files — read them before you start:";

    /// <summary>
    /// Appends the attachment section to <paramref name="prompt"/>. Returns the prompt unchanged when
    /// there are no paths, so generation's ephemeral prompts — which accept no attachments — don't grow.
    /// </summary>
    public static string Append(string prompt, IReadOnlyList<string> paths)
    {
        // A null prompt reads as empty, and trailing whitespace is dropped so the section always
        // follows exactly one blank line.
        var body = (prompt ?? string.Empty).TrimEnd();
        var clean = new List<string>();
        foreach (var raw in paths)
        {
            var p = StripControlCharacters(raw ?? string.Empty);
            // Ordinal de-duplication: the same path pasted twice is listed once, and a name made
            // only of control characters is skipped.
            if (p.Length > 0 && !clean.Contains(p, StringComparer.Ordinal))
                clean.Add(p);
        }
        if (clean.Count == 0)
            return body;

        var sb = new StringBuilder(body);
        // An empty prompt gets no leading blank line, so the output then starts at the heading
        // itself.
        if (body.Length > 0)
            sb.Append("\n\n");
        sb.Append(Marker);
        // Numbered from 1, e.g. two paths give "1. \"a.png\"" and "2. \"b.png\"" on their own
        // lines.
        for (var i = 0; i < clean.Count; i++)
            sb.Append('\n').Append(i + 1).Append(". \"").Append(clean[i]).Append('"');
        return sb.ToString();
    }

    /// <summary>One line per entry is the whole format, so a raw newline in a filename would add a
    /// bullet the UI never showed.</summary>
    internal static string StripControlCharacters(string path)
        => string.Concat(path.Where(c => c is >= ' ' and not '\u007f' and not (>= '\u0080' and <= '\u009f')));
}
