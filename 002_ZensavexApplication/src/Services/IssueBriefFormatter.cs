using System.Text;
using Zensavex.Application.Dto;

namespace Zensavex.Application.Services;

/// <summary>Assembles an issue-tracker hit (title, body, labels) into the free-form text the primary action receives. A
/// single primary destination takes free text, so the tracker's structure is flattened into one brief rather than being
/// dropped.</summary>
public static class IssueBriefFormatter
{
    /// <summary>A pathological issue body must not dominate (or exceed) the CLI's bounded prompt.</summary>
    private const int MaxBodyChars = 2000;

    /// <summary>Cap on a captured image's model-authored alt text in the appended reference block.</summary>
    private const int MaxAltChars = 80;

    /// <summary>Header of the appended block when <paramref name="images"/> is non-empty — a stable anchor so a re-open
    /// can peel the block off again and recover the issue body it's glued to.</summary>
    private const string ImagesMarker = "Images from the task description are saved locally — read them before you start:";

    /// <summary>Builds the brief: the title, then the labels, then the body (truncated). When <paramref name="images"/> is
    /// non-empty, appends an image-reference block after the body (see <see cref="AppendImages"/>).</summary>
    public static string Build(
        string                            title,
        string?                           body,
        IReadOnlyList<string>             labels,
        IReadOnlyList<TaskImageItem>?     images = null)
    {
        StringBuilder sb = new();

        string? clean = title?.Trim();
        if (!string.IsNullOrEmpty(clean))
        {
            sb.Append("Title: ").Append(clean);
        }

        if (labels is { Count: > 0 })
        {
            Section(sb, "\n").Append("Labels: ").Append(string.Join(", ", labels));
        }

        string? cleanBody = body?.Trim();
        if (!string.IsNullOrEmpty(cleanBody))
        {
            if (cleanBody.Length > MaxBodyChars)
            {
                // The cut is made before the notice is added, so the body may end up a few
                // characters over the cap. For example, 2500 characters become 2000 followed by
                // the truncation notice.
                cleanBody = cleanBody[..MaxBodyChars] + "\n…(description truncated)";
            }
            Section(sb, "\n\n").Append(cleanBody);
        }

        AppendImages(sb, images);

        return sb.ToString();
    }

    /// <summary>
    /// Adds the separator only when something has already been written, so a brief with no title
    /// does not begin with blank lines.
    /// </summary>
    private static StringBuilder Section(StringBuilder sb, string separator)
    {
        if (sb.Length != 0)
        {
            return sb.Append(separator);
        }

        return sb;
    }

    /// <summary>Appends an image-reference block — the numbered, double-quoted local path (and optional sanitized alt
    /// text) of each captured image. A no-op on a null/empty list.</summary>
    private static void AppendImages(StringBuilder sb, IReadOnlyList<TaskImageItem>? images)
    {
        if (images == null || images.Count == 0)
        {
            return;
        }

        Section(sb, "\n\n").Append(ImagesMarker);

        for (int i = 0; i < images.Count; i++)
        {
            // Numbering starts at 1. The path is double-quoted so paths containing spaces stay one
            // token.
            sb.Append("\n").Append(i + 1).Append(". \"").Append(images[i].AbsolutePath).Append('"');
            string? alt = SanitizeAltText(images[i].AltText);
            // A null result means the alt text is omitted entirely rather than shown as an empty
            // "(alt: )".
            if (alt != null)
            {
                sb.Append(" (alt: ").Append(alt).Append(')');
            }
        }
    }

    /// <summary>Removes a previously <see cref="Build"/>-appended local-image block (the <see cref="ImagesMarker"/> block
    /// plus the newlines preceding it) from <paramref name="prompt"/>, if present. Returns <paramref name="prompt"/>
    /// unchanged when no marker is found. Uses the LAST occurrence of the marker, so a body that itself embeds the
    /// marker text earlier does not shift the anchor. Text after the block's next blank line is kept.</summary>
    public static string StripLocalImageBlock(string prompt)
    {
        // Searches from the end so an earlier copy of the marker text inside the issue body is
        // left alone; only the block appended last is removed.
        int idx = prompt.LastIndexOf(ImagesMarker, StringComparison.Ordinal);
        if (idx < 0)
        {
            return prompt;
        }

        int blockStart = idx;
        // Walks back over every newline before the marker, so the "\n\n" separator added by
        // Section goes too and no trailing blank lines remain.
        while (blockStart > 0 && prompt[blockStart - 1] == '\n')
        {
            blockStart--;
        }

        // Searches only after the marker, so blank lines inside the body are never mistaken for
        // the block's end. The image lines are single-newline separated, so the first "\n\n" ends
        // the block.
        int nextBlankLine = prompt.IndexOf("\n\n", idx + ImagesMarker.Length, StringComparison.Ordinal);
        return nextBlankLine < 0
            ? prompt[..blockStart]
            : prompt[..blockStart] + prompt[nextBlankLine..];
    }

    /// <summary>Sanitizes model-authored alt text to one short inline value capped at <see cref="MaxAltChars"/>, via the
    /// shared <c>PromptText.SanitizeInline</c>.</summary>
    private static string? SanitizeAltText(string? altText)
    {
        return PromptText.SanitizeInline(altText, MaxAltChars);
    }
}
