using System.Globalization;
using System.Text.RegularExpressions;
using Zensavex.Domain;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services.Diagnostics;

/// <summary>
/// Date-based cleanup of the data root's <c>logs/</c> and <c>events/</c> folders.
/// </summary>
public static partial class LogRetention
{
    /// <summary>
    /// Text-log retention in days, <b>inclusive of today</b>: <c>zensavex-*.log</c> from today's date
    /// back <c>TextLogDays - 1</c> days is always kept.
    /// </summary>
    public const int TextLogDays = 7;

    /// <summary>
    /// Event-log retention in days, <b>inclusive of today</b>.
    /// </summary>
    public const int EventLogDays = 9;

    /// <summary>
    /// Not used by Sweep; retention here is by file date only.
    /// </summary>
    public const int MaxFilesPerSink = 14;

    // Deletes dated log and event files past their retention. Failures are logged, not thrown.
    internal static IReadOnlyList<string> Sweep(string dataRoot, DateOnly today, ILogger logger)
    {
        var deleted = new List<string>();
        int failed = 0;

        void SweepFolder(string folder, Regex pattern, int keepDays)
        {
            // The cutoff includes today; with keepDays 7 on the 10th the cutoff is the 4th, so
            // files dated the 4th through the 10th stay.
            DateOnly cutoff = today.AddDays(1 - keepDays);
            try
            {
                if (!Directory.Exists(folder))
                {
                    return;
                }
                // The listing is copied before deleting so the folder is not changed under an open
                // enumeration.
                foreach (string full in Directory.EnumerateFiles(folder).ToList())
                {
                    string name = Path.GetFileName(full);
                    var match = pattern.Match(name);
                    if (match.Success
                        && DateOnly.TryParseExact(match.Groups["day"].Value, "yyyyMMdd",
                            CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly day)
                        && day < cutoff)
                    {
                        try
                        {
                            File.Delete(full);
                            deleted.Add(name);
                            logger.LogDebug(
                                "Deleted log file {FileName}, past its {RetentionDays}-day retention",
                                name, keepDays);
                        }
                        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                        {
                            // One undeletable file is counted and skipped; the rest of the folder
                            // is still swept.
                            failed++;
                            logger.LogDebug(
                                "Log file {FileName} was not deleted ({ErrorType})",
                                name, e.GetType().Name);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.LogDebug("A log folder was not swept ({ErrorType})", e.GetType().Name);
            }
        }

        SweepFolder(DataRootLayout.Logs(dataRoot), TextLogName(), TextLogDays);
        SweepFolder(DataRootLayout.Events(dataRoot), EventLogName(), EventLogDays);

        // Warning when something could not be deleted; otherwise only real deletions are reported.
        if (failed > 0)
        {
            logger.LogWarning(
                "Log retention sweep: {Deleted} deleted, {Failed} could not be deleted",
                deleted.Count, failed);
        }
        else if (deleted.Count > 0)
        {
            logger.LogInformation("Log retention sweep: {Deleted} deleted", deleted.Count);
        }

        return deleted;
    }

    /// <summary>
    /// Unlike the reader's pattern, this accepts three or more sequence digits, so longer rotation
    /// suffixes are still deleted.
    /// </summary>
    [GeneratedRegex(@"\Abirch-(?:cli-)?(?<day>[0-9]{8})(?:_[0-9]{3,})?\.log\z", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex TextLogName();

    [GeneratedRegex(@"\A(?:app|cli)-(?<day>[0-9]{8})(?:_[0-9]{3,})?\.jsonl\z", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex EventLogName();
}
