namespace Zensavex.Application.Services.SkillCatalog;

/// <param name="NewContent">The full content the file should have after the edit.</param>
/// <param name="AlreadyCovered">The pattern was already an exact, non-comment line. Nothing changes.</param>
/// <param name="AddedDefault">The file didn't exist, so the result is the untouched defaults plus the line.</param>
public sealed record WorktreeIncludeEdit(string NewContent, bool AlreadyCovered, bool AddedDefault);

/// <summary>
/// Appends one pattern to <c>.worktreeinclude</c> while preserving every line and
/// comment the user already has there.
/// </summary>
public static class WorktreeIncludeEditor
{
    public static WorktreeIncludeEdit Plan(string? existingContent, string line)
    {
        ArgumentNullException.ThrowIfNull(line);
        var pattern = line.Trim();
        // A pattern must be a single non-empty line after trimming, since it is written as exactly
        // one line.
        if (pattern.Length == 0 || pattern.Contains('\n') || pattern.Contains('\r'))
            throw new ArgumentException("The pattern must be one non-empty line.", nameof(line));
        // a leading '#' marks a comment, so it can't be a pattern
        if (pattern.StartsWith('#'))
            throw new ArgumentException("A line starting with '#' is a comment, not a pattern.", nameof(line));

        var defaults = WorktreeCarryoverService.DefaultPatterns;

        // No file yet: seed it with the default patterns alongside the change.
        if (existingContent is null)
        {
            var seeded = string.Concat(defaults.Select(p => p + "\n"));
            // When the pattern is already a default, the seeded file is still returned and marked
            // as covered.
            return defaults.Contains(pattern, StringComparer.Ordinal)
                ? new WorktreeIncludeEdit(seeded, AlreadyCovered: true, AddedDefault: true)
                : new WorktreeIncludeEdit(seeded + pattern + "\n", false, true);
        }

        // The newline style of the first line break is reused so appended lines match the file;
        // files without any break get "\n".
        var newline = DetectNewline(existingContent);
        // A leading byte-order mark is ignored so the first line can still match; lines are
        // trimmed, so "\r" endings don't affect the comparison.
        var active = existingContent
            .TrimStart('\uFEFF')
            .Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0 && !l.StartsWith('#'))
            .ToList();
        // An already present pattern returns the content unchanged, byte for byte.
        if (active.Contains(pattern, StringComparer.Ordinal))
            return new WorktreeIncludeEdit(existingContent, AlreadyCovered: true, AddedDefault: false);

        // A file that is only whitespace or a byte-order mark is replaced by the single pattern
        // line.
        if (existingContent.TrimStart('\uFEFF').Trim().Length == 0)
            return new WorktreeIncludeEdit(pattern + newline, false, false);
        // A missing final newline is added first so the pattern does not join the last existing
        // line.
        var separator = existingContent.EndsWith('\n') ? string.Empty : newline;
        return new WorktreeIncludeEdit(existingContent + separator + pattern + newline, false, false);
    }

    private static string DetectNewline(string content)
    {
        var lf = content.IndexOf('\n');
        // An index of 0 has no character before it, so a file starting with "\n" is treated as LF.
        return lf > 0 && content[lf - 1] == '\r' ? "\r\n" : "\n";
    }
}
