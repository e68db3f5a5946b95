using Zensavex.Application.Services.FolderSessions;

namespace Zensavex.Application.Dto.FolderSessions;

/// <summary>
/// The classified, bounded result of scanning a folder for a folder session.
/// </summary>
/// <param name="Root">The root classification.</param>
/// <param name="FolderModeInsideRepository">Whether a folder-mode session may
/// proceed inside a repository.</param>
/// <param name="Repositories">The discovered repositories, depth first.</param>
/// <param name="Issues">The issues up to the reporting bound.</param>
/// <param name="TruncatedIssueCount">Overflow past the reporting bound.</param>
/// <param name="Estimate">The size estimate.</param>
/// <param name="LargestDirectories">The largest directories.</param>
/// <param name="EffectiveExclusions">The effective exclusion rules.</param>
/// <param name="SourceVolumeCaseSensitive">The source volume's
/// case-sensitivity.</param>
/// <param name="SessionVolumeCaseSensitive">The session volume's
/// case-sensitivity.</param>
/// <param name="ScannedAtUtc">The scan time.</param>
public sealed record FolderScanResult(
    FolderRootClassification Root,
    bool FolderModeInsideRepository,
    IReadOnlyList<DiscoveredRepository> Repositories,
    IReadOnlyList<FolderScanIssue> Issues,
    int TruncatedIssueCount,
    FolderSizeEstimate Estimate,
    IReadOnlyList<FolderDirectorySize> LargestDirectories,
    IReadOnlyList<string> EffectiveExclusions,
    bool SourceVolumeCaseSensitive,
    bool SessionVolumeCaseSensitive,
    DateTime ScannedAtUtc)
{
    /// <summary>
    /// Gets a value indicating whether the scan creates a session: a readable
    /// folder root, or a folder inside a repository the user approved for
    /// folder mode, with no error issues.
    /// </summary>
    public bool CanCreate =>
        (Root.Kind == FolderRootKind.PlainFolder
            || (Root.Kind == FolderRootKind.InsideRepository && FolderModeInsideRepository))
        && Issues.All(i => i.Severity != FolderScanIssueSeverity.Blocking);

    /// <summary>
    /// Gets a value indicating whether any repository carries uncommitted
    /// content the user must acknowledge.
    /// </summary>
    public bool RequiresDirtyAcknowledgement =>
        Repositories.Any(r => r.UncommittedEntryCount > 0);

    /// <summary>
    /// Gets the scan limits.
    /// </summary>
    public FolderScanLimits Limits { get; init; } = FolderScanLimits.Default;

    /// <summary>
    /// Gets a value indicating whether the estimate breaches the limits.
    /// </summary>
    public bool ExceedsLimits => Limits.IsExceededBy(Estimate);

    /// <summary>
    /// Gets the elapsed scan time.
    /// </summary>
    public TimeSpan Duration { get; init; }
}

/// <summary>
/// The outcome of starting the folder session's agent.
/// </summary>
/// <param name="Started">Whether the agent began.</param>
/// <param name="Refusal">The precise refusal, when not started.</param>
/// <param name="Message">A display message.</param>
public sealed record FolderSessionAgentStart(
    bool Started,
    FolderSessionRefusal? Refusal,
    string? Message)
{
    /// <summary>
    /// The begun outcome.
    /// </summary>
    public static FolderSessionAgentStart Begun { get; } =
        new(true, null, null);

    /// <summary>
    /// A refused outcome.
    /// </summary>
    public static FolderSessionAgentStart Refused(FolderSessionRefusal refusal) =>
        new(false, refusal, FolderSessionRefusedException.MessageFor(refusal));
}

/// <summary>
/// A created folder session.
/// </summary>
/// <param name="SessionId">The session identifier.</param>
/// <param name="SessionKey">The stable relaunch key.</param>
/// <param name="WorkspaceRoot">The workspace root.</param>
/// <param name="DisplayName">The display name.</param>
public sealed record FolderSessionCreated(
    Guid SessionId,
    string SessionKey,
    string WorkspaceRoot,
    string DisplayName);
