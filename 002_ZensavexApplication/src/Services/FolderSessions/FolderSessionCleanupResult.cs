namespace Zensavex.Application.Services.FolderSessions;

/// <param name="Outcome">How the cleanup ended.</param>
/// <param name="Leftovers">Session-estate directories that could not be removed.</param>
/// <param name="Detail">Why cleanup did not finish, when it did not.</param>
internal sealed record FolderSessionCleanupResult(
    FolderSessionCleanupOutcome Outcome,
    IReadOnlyList<string> Leftovers,
    string? Detail)
{
    /// <summary>
    /// The cleanup ended with the session removed.
    /// </summary>
    public bool Removed => Outcome == FolderSessionCleanupOutcome.Removed;
}
