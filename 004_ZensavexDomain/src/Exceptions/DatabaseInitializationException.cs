using Zensavex.Domain.Enums;

namespace Zensavex.Domain.Exceptions;

/// <summary>
/// Raised by <c>DatabaseFactory</c> when a persisted database file cannot be opened or recovered — the two states
/// its callers are expected to act on differently (back up and restart fresh vs. reinstall).
/// </summary>
public sealed class DatabaseInitializationException(string message, string databasePath, DatabaseFailureReason reason, Exception? innerException = null)
    : InvalidOperationException(message, innerException)
{
    /// <summary>The database file path; null when none applies, e.g. shadow-table migration.</summary>
    public string DatabasePath { get; } = databasePath;

    /// <summary>The typed classification the UI branches on for its recovery UX.</summary>
    public DatabaseFailureReason Reason { get; } = reason;
}
