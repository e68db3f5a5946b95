namespace Zensavex.Git;

/// <summary>
/// A single contiguous hunk in a unified diff.<br/>
/// Carries the file path, the per-file diff header (`diff --git ...` + `index ...` + `---`/`+++` lines),
/// the `@@ ... @@` line, and the verbatim hunk body.<br/>
/// ToApplicablePatch reconstructs a standalone diff that `git apply --cached`
/// accepts for a single-hunk operation.
/// </summary>
public record DiffHunk(
    string FilePath,
    string FileHeader,
    string HunkHeader,
    IReadOnlyList<string> Lines
)
{
    /// <summary>
    /// Build a standalone patch containing this hunk and its file header.
    /// </summary>
    public string ToApplicablePatch()
    {
        // Every line, including the last, ends with a newline because git apply rejects a patch
        // whose final line is cut short.
        var sb = new System.Text.StringBuilder();
        sb.Append(FileHeader).Append('\n');
        sb.Append(HunkHeader).Append('\n');
        foreach (var line in Lines)
            sb.Append(line).Append('\n');
        return sb.ToString();
    }
}

/// <summary>
/// Parses unified diff text into per-hunk units so callers can scope actions
/// (e.g. "Stage Hunk", "Unstage Hunk") to a single hunk instead of the entire file.
/// </summary>
public static class DiffHunkParser
{
    /// <summary>
    /// Parse unified `git diff` output into a list of hunks. Returns an empty list
    /// for empty / whitespace input.
    /// </summary>
    /// <remarks>
    /// Each hunk's <see cref="DiffHunk.Lines"/> contains every body line (including
    /// context lines prefixed with a space) but NOT the `@@ ... @@` line itself —
    /// that is captured in <see cref="DiffHunk.HunkHeader"/>. <see cref="DiffHunk.FileHeader"/>
    /// covers the `diff --git ...`, `index ...`, and `---`/`+++` lines that
    /// `git apply` needs to locate the target file.
    /// </remarks>
    public static IReadOnlyList<DiffHunk> ParseHunks(string fullDiff)
    {
        if (string.IsNullOrWhiteSpace(fullDiff))
            return Array.Empty<DiffHunk>();

        var hunks = new List<DiffHunk>();
        // Splitting on '\n' alone leaves any '\r' on each line. The diff's closing newline is
        // dropped first: the empty string after it would end the last hunk's body as a context
        // line the file doesn't have, and git apply would refuse the patch.
        var lines = fullDiff.TrimEnd('\n').Split('\n');

        var currentFile = string.Empty;
        var currentFileHeader = string.Empty;
        var currentHunkHeader = string.Empty;
        var currentBody = new List<string>();
        var inHunk = false;

        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];

            // A header with no following @@ (binary or mode-only change) creates no hunk, because
            // only @@ sets inHunk.
            if (line.StartsWith("diff --git ", StringComparison.Ordinal))
            {
                // Flush any in-flight hunk before starting a new file section.
                if (inHunk && currentBody.Count > 0)
                {
                    hunks.Add(new DiffHunk(
                        currentFile,
                        currentFileHeader,
                        currentHunkHeader,
                        currentBody.ToList()));
                    currentBody = new List<string>();
                    inHunk = false;
                }

                currentFile = ExtractFilePath(line);

                // File header = diff --git + index + --- + +++ lines, up to the first @@ or next diff --git.
                var headerLines = new List<string> { line };
                // Pulls the header lines in directly so they are never treated as body lines.
                while (i + 1 < lines.Length &&
                       !lines[i + 1].StartsWith("@@", StringComparison.Ordinal) &&
                       !lines[i + 1].StartsWith("diff --git", StringComparison.Ordinal))
                {
                    i++;
                    headerLines.Add(lines[i]);
                }
                currentFileHeader = string.Join('\n', headerLines);
            }
            else if (line.StartsWith("@@", StringComparison.Ordinal))
            {
                // New hunk begins — flush the previous one first.
                if (inHunk && currentBody.Count > 0)
                {
                    hunks.Add(new DiffHunk(
                        currentFile,
                        currentFileHeader,
                        currentHunkHeader,
                        currentBody.ToList()));
                }
                currentHunkHeader = line;
                currentBody = new List<string>();
                inHunk = true;
            }
            else if (inHunk)
            {
                // Lines before the first @@ of a file are skipped because inHunk is false there.
                currentBody.Add(line);
            }
        }

        // Flush the trailing hunk (if any).
        if (inHunk && currentBody.Count > 0)
        {
            hunks.Add(new DiffHunk(
                currentFile,
                currentFileHeader,
                currentHunkHeader,
                currentBody.ToList()));
        }

        return hunks;
    }

    /// <summary>
    /// Extract the destination path from a `diff --git a/X b/Y` header line.
    /// Returns just `Y` (the post-image path).
    /// </summary>
    private static string ExtractFilePath(string diffLine)
    {
        // The post-image path is taken from the last " b/" so paths that contain spaces stay whole.
        // Without a " b/" prefix the line is split on spaces, which breaks paths that contain spaces.
        var bIndex = diffLine.LastIndexOf(" b/", StringComparison.Ordinal);
        if (bIndex >= 0) return diffLine[(bIndex + 3)..];
        var parts = diffLine.Split(' ');
        if (parts.Length < 4) return string.Empty;
        // parts[2] = "a/path", parts[3] = "b/path"
        var target = parts[3];
        return target.StartsWith("b/", StringComparison.Ordinal) ? target[2..] : target;
    }
}
