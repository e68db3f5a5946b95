namespace Zensavex.App.Services;

/// <summary>
/// Reads the crash reports macOS writes for this user under
/// <c>~/Library/Logs/DiagnosticReports/</c>, so that an unexpected exit can be told apart from a
/// silent one.
/// </summary>
internal static class MacCrashReports
{
    // A macOS path is case-sensitive; say so explicitly rather than inherit the platform's
    // default enumeration casing.
    private static readonly EnumerationOptions CaseSensitive = new()
    {
        MatchCasing = MatchCasing.CaseSensitive,
        IgnoreInaccessible = true,
    };

    /// <summary>
    /// The write time (UTC) of the newest <c>Zensavex-*.ips</c> report written at or after
    /// <paramref name="sinceUtc"/>, or <c>null</c> when there is none (or on a non-Mac build).
    /// </summary>
    public static DateTimeOffset? NewestSince(DateTimeOffset sinceUtc)
    {
        // On other systems the folder layout does not apply, so this returns null without touching
        // the disk.
        if (!OperatingSystem.IsMacOS()) return null;
        return NewestSince(
            sinceUtc,
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
    }

    /// <summary>
    /// Testing seam: <paramref name="home"/> is supplied by the caller, and an absent home
    /// yields <c>null</c>.
    /// </summary>
    internal static DateTimeOffset? NewestSince(DateTimeOffset sinceUtc, string? home)
    {
        // An empty home would make the reports path relative to the working directory, so it
        // returns null instead.
        if (string.IsNullOrEmpty(home)) return null;
        DateTimeOffset? newest = null;
        var reports = Path.Combine(home, "Library", "Logs", "DiagnosticReports");
        // Older reports may be moved into a Retired subfolder; look there too.
        foreach (var dir in new[] { reports, Path.Combine(reports, "Retired") })
        {
            try
            {
                // A missing folder is skipped quietly so the Retired folder is still checked.
                if (!Directory.Exists(dir)) continue;
                foreach (var file in Directory.EnumerateFiles(dir, "Zensavex-*.ips", CaseSensitive))
                {
                    // The write time is read as UTC and given a zero offset so it compares
                    // directly with sinceUtc.
                    var written = new DateTimeOffset(
                        File.GetLastWriteTimeUtc(file), TimeSpan.Zero);
                    // A report written exactly at sinceUtc still counts; only the newest one is
                    // kept across both folders.
                    if (written >= sinceUtc && (newest is null || written > newest))
                        newest = written;
                }
            }
            catch
            {
                // An unreadable folder counts as no report.
            }
        }
        return newest;
    }
}
