/*
 * Turns a startup exception into a StartupFailure record that holds a user-facing summary and
 * optional hint, a chain of exception messages, the full exception text, and the data, logs and
 * database paths. From is the entry point: Describe picks the summary and hint from the exception
 * type and database failure reason, and DescribeChain builds the chain. The logs folder is derived
 * from the data folder. ToPlainText then flattens the record into one text block for display or
 * copying.
 */
using System;
using Zensavex.Domain;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Exceptions;

namespace Zensavex.App;

/// <summary>
/// A human-readable explanation of why Zensavex could not start, plus everything needed
/// to act on it: which database was involved, where the database lives, and where the
/// logs are.
/// </summary>
public sealed record StartupFailure(
    string Title,
    string Summary,
    string? Hint,
    string Detail,
    string Diagnostics,
    string DataDirectory,
    string LogsDirectory,
    string DatabasePath)
{
    /// <summary>
    /// The logs directory is not passed in but computed from dataDirectory through
    /// DataRootLayout.Logs, so the logs path always follows the given data folder.
    /// </summary>
    public static StartupFailure From(Exception ex, string dataDirectory, string databasePath)
    {
        var (summary, hint) = Describe(ex);
        return new StartupFailure(
            Title: "Zensavex could not start",
            Summary: summary,
            Hint: hint,
            Detail: DescribeChain(ex),
            Diagnostics: ex.ToString(),
            DataDirectory: dataDirectory,
            LogsDirectory: DataRootLayout.Logs(dataDirectory),
            DatabasePath: databasePath);
    }

    private static (string Summary, string? Hint) Describe(Exception ex)
    {
        // Only DatabaseInitializationException carries a Reason. Any Reason value not listed below
        // falls to the generic summary with no hint.
        if (ex is DatabaseInitializationException db)
        {
            return db.Reason switch
            {
                DatabaseFailureReason.Locked => (
                    "Zensavex's database is locked by another process.",
                    "Close any other Zensavex window and any running zensavex command, then start Zensavex again. " +
                    "If the lock persists, check whether antivirus or file-sync software is holding state.db open."),
                DatabaseFailureReason.Corrupt => (
                    "Zensavex's database file is damaged and cannot be opened.",
                    "As a last resort, move state.db, state.db-wal and state.db-shm out of the data folder below " +
                    "and start Zensavex again. Zensavex will create an empty database. Repository files stay on disk, " +
                    "but this resets Zensavex's tracked repositories, integration accounts, reviews and settings."),
                DatabaseFailureReason.Unreadable => (
                    "Zensavex could not read or write its database file.",
                    "Check that you can write to the data folder below, and that no antivirus or file-sync client " +
                    "is holding state.db open."),
                DatabaseFailureReason.TimedOut => (
                    "Zensavex's database took too long to open.",
                    "Close any other Zensavex window and any running zensavex command, then start Zensavex again."),
                _ => (
                    "Zensavex could not initialize its database. Open the logs folder for details.",
                    null)
            };
        }

        // A bare TimeoutException that is not wrapped in DatabaseInitializationException is still
        // reported as a database stall.
        if (ex is TimeoutException)
        {
            return (
                "Zensavex's database stopped responding during startup.",
                "Close other Zensavex windows and check whether antivirus or file-sync software is holding state.db open, then start Zensavex again.");
        }

        // Any other exception gets a generic message and a null Hint.
        return ("Zensavex failed to start. Open the logs folder for details.", null);
    }

    private static string DescribeChain(Exception ex)
    {
        var lines = new System.Collections.Generic.List<string>();
        // Follows InnerException links from the outermost exception to the innermost one.
        for (Exception? cur = ex; cur is not null; cur = cur.InnerException)
        {
            lines.Add($"{cur.GetType().Name}: {cur.Message}");
        }
        // For example, an InvalidOperationException wrapping an IOException gives
        // "InvalidOperationException: msg", then a new line "  -> IOException: msg". The arrow
        // appears only between entries.
        return string.Join(Environment.NewLine + "  -> ", lines);
    }

    public string ToPlainText()
    {
        // A null Hint becomes an empty line, so the layout stays the same. Blank entries separate
        // the message, the path block and the diagnostics. Detail is left out because Diagnostics,
        // from ex.ToString(), already includes the inner exceptions.
        var lines = new[]
        {
            Title,
            Summary,
            Hint ?? string.Empty,
            string.Empty,
            $"Database:    {DatabasePath}",
            $"Data folder: {DataDirectory}",
            $"Logs:        {LogsDirectory}",
            string.Empty,
            Diagnostics,
        };
        return string.Join(Environment.NewLine, lines);
    }
}
