namespace Zensavex.App.Services;

/// <summary>
/// Locates a fresh macOS crash report: a Zensavex-*.ips written since a given time under the user's
/// DiagnosticReports, with its Retired directory scanned alongside.
/// </summary>
internal static class MacCrashReports
{
    // Report names are matched case-sensitively; inaccessible entries are skipped.
    private static readonly EnumerationOptions CaseSensitive = new()
    {
        MatchCasing = MatchCasing.CaseSensitive,
        IgnoreInaccessible = true,
    };

    /// <summary>Null off macOS, and null unless a Zensavex-*.ips carries a write time at or after sinceUtc.</summary>
    public static DateTimeOffset? NewestSince(DateTimeOffset sinceUtc)
    {
        // Off macOS there is no DiagnosticReports tree to scan.
        if (!OperatingSystem.IsMacOS())
        {
            return null;
        }

        return NewestSince(
            sinceUtc,
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
    }

    /// <summary>
    /// Scans DiagnosticReports and its Retired child for exact-case Zensavex-*.ips and returns the newest write time at
    /// or after sinceUtc. Path order does not influence the answer.
    /// </summary>
    internal static DateTimeOffset? NewestSince(DateTimeOffset sinceUtc, string? home)
    {
        if (string.IsNullOrEmpty(home))
        {
            return null;
        }

        DateTimeOffset? newest = null;
        string primary = Path.Combine(home, "Library", "Logs", "DiagnosticReports");
        // Retired is scanned after the primary directory; order does not matter because only the
        // maximum time is kept.
        string[] directories = [primary, Path.Combine(primary, "Retired")];
        foreach (string directory in directories)
        {
            try
            {
                // A missing directory is skipped rather than treated as an error, so a home
                // without crash reports yields null.
                if (!Directory.Exists(directory))
                {
                    continue;
                }

                foreach (string path in Directory.EnumerateFiles(directory, "Zensavex-*.ips", CaseSensitive))
                {
                    // GetLastWriteTimeUtc returns a UTC time, so a zero offset gives the same
                    // instant for comparison with sinceUtc.
                    DateTimeOffset written = new(File.GetLastWriteTimeUtc(path), TimeSpan.Zero);
                    // The lower bound is inclusive, so a report written exactly at sinceUtc
                    // counts; the strict greater-than keeps the first of equal times, which gives
                    // the same value either way.
                    if (written >= sinceUtc && (newest is null || written > newest))
                    {
                        newest = written;
                    }
                }
            }
            catch
            {
                // One unreadable directory does not erase a fresh report in the other.
            }
        }

        return newest;
    }
}
