namespace Zensavex.Application.Services.FolderSessions;

using Zensavex.Domain.Entities;
using Zensavex.Domain.Validation;

/// <summary>
/// Assignment of the isolated git branches of a folder session:
/// <c>zensavex/folder/&lt;session-key&gt;/&lt;slug&gt;</c> per repository. The slug derives from
/// the repository's tree path by a fixed contract; two repositories with the same basename get
/// different branches because their tree paths — and therefore their slugs — differ.
/// </summary>
public static class FolderSessionBranchNames
{
    /// <summary>The fixed namespace prefix; constant across every session.</summary>
    public const string Prefix = "zensavex/folder/";

    /// <summary>Maximum slug length, so the full branch name stays comfortably short.</summary>
    public const int MaxSlugLength = 48;

    // Used when nothing of the tree path survives sanitising.
    private const string FallbackSlug = "repo";

    // git refuses ref names ending in ".lock"; cleaning strips it.
    private const string LockSuffix = ".lock";

    /// <summary>
    /// Assigns the isolated branch of every repository. The result maps each relative
    /// path — case-sensitive — to its branch. Deterministic and insertion-order independent:
    /// slug collisions append a dash and a counter, resolved over the ordinal ordering of the
    /// tree paths.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Assign(string sessionKey, IEnumerable<string> relativePaths)
    {
        if (!FolderSession.IsSessionKey(sessionKey))
            throw new ArgumentException("A folder session key is eight lowercase hex characters.", nameof(sessionKey));
        ArgumentNullException.ThrowIfNull(relativePaths);

        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // Issued slugs are compared ignoring case, so branches that differ only in case are never
        // issued in one session.
        var issued = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Duplicates are removed and paths sorted ordinally, so the same set yields the same
        // branches in any input order.
        foreach (var relativePath in relativePaths.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal))
        {
            var preferred = Slug(relativePath);
            var slug = preferred;
            // Example: a second path that also slugs to "app" receives "app-2", a third "app-3".
            for (var counter = 2; !issued.Add(slug); counter++)
            {
                var suffix = "-" + counter.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // The preferred slug is shortened so slug plus suffix stays within 48, then
                // cleaned again in case the cut left a trailing dash, dot or ".lock".
                slug = Clean(preferred[..Math.Min(preferred.Length, MaxSlugLength - suffix.Length)]) + suffix;
            }
            result[relativePath] = Prefix + sessionKey + "/" + slug;
        }
        return result;
    }

    // The fixed slug contract: the lower-cased tree path; letters a–z, digits, underscore,
    // dash and dot pass through; everything else becomes a dash; runs of dashes or dots
    // collapse; leading and trailing dashes and dots and a trailing ".lock" are trimmed; the
    // result caps at 48.
    public static string Slug(string relativePath)
    {
        // Null is treated as empty and so yields the fallback slug.
        var folded = (relativePath ?? string.Empty).ToLowerInvariant();
        var raw = new System.Text.StringBuilder(folded.Length);
        foreach (var c in folded)
        {
            var keep = c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_' or '-' or '.';
            var kept = keep ? c : '-';
            // A dash is collapsed only after a dash, and a dot only after a dot; a mixed "-."
            // sequence is kept.
            if (kept is '-' or '.' && raw.Length > 0 && raw[^1] == kept)
                continue;
            raw.Append(kept);
        }
        var slug = Clean(raw.ToString());
        if (slug.Length > MaxSlugLength)
            slug = Clean(slug[..MaxSlugLength]);
        if (slug.Length == 0)
            return FallbackSlug;
        // A slug the folder path rules reject is prefixed.
        if (FolderPathRules.Validate(slug, true) is not null)
        {
            // The prefix can push the slug past the cap, which is truncated and cleaned again.
            slug = "repo-" + slug;
            if (slug.Length > MaxSlugLength)
                slug = Clean(slug[..MaxSlugLength]);
        }
        return slug;
    }

    private static string Clean(string value)
    {
        // Repeats until stable: stripping ".lock" can expose more dashes or dots, and trimming
        // those can expose another ".lock".
        while (true)
        {
            var trimmed = value.Trim('-', '.');
            if (trimmed.EndsWith(LockSuffix, StringComparison.Ordinal))
                trimmed = trimmed[..^LockSuffix.Length];
            if (trimmed.Length == value.Length)
                return trimmed;
            value = trimmed;
        }
    }
}
