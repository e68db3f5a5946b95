namespace Zensavex.Domain.Entities;

/// <summary>
/// An image URL referenced in an issue/ticket description that hasn't been
/// downloaded into the agent workspace yet (or couldn't be). Display-only in
/// the UI — rendered inline at the point it appears in the description.
/// </summary>
public sealed record IssueImage(
    string SourceUrl,
    string? FileName = null,
    string? AltText = null,
    bool Failed = false,
    int Attempts = 0)
{
    /// <summary>
    /// After this many failed download attempts, give up and offer a manual
    /// retry affordance in the UI instead of retrying automatically.
    /// </summary>
    public const int MaxAttempts = 3;

    /// <summary>
    /// A download is wanted only while no file exists, the last try did not fail, and fewer than
    /// MaxAttempts tries were made; e.g. Attempts 2 needs one more, Attempts 3 stops.
    /// </summary>
    public bool NeedsDownload => FileName is null && !Failed && Attempts < MaxAttempts;

    /// <summary>
    /// Depends only on FileName, so an image can count as downloaded even with Failed true or
    /// Attempts at the limit.
    /// </summary>
    public bool IsDownloaded => FileName is not null;
}
