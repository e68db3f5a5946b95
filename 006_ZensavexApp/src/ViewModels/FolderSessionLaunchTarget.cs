using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Application.Services.FolderSessions;

namespace Zensavex.App.ViewModels;

/// <summary>
/// What the launch entry points know about the folder an action was aimed at: its identity, where its source is,
/// what to call it, whether it lies inside a repository, and the names of the sessions it already holds.
/// </summary>
public sealed record FolderSessionLaunchTarget(
    Guid FolderId,
    string SourceRoot,
    string DisplayName,
    bool UseFolderModeInsideRepository,
    IReadOnlyList<string> ExistingSessionNames)
{
    /// <summary>Builds the target for a folder node.</summary>
    public static FolderSessionLaunchTarget For(FolderNodeViewModel folder) => new(
        folder.Id,
        folder.CanonicalPath,
        folder.DisplayName,
        folder.InsideRepositoryRoot is not null,
        folder.Sessions.Select(s => s.DisplayName).ToList());
}

/// <summary>
/// What the confirmation gathered: the folder scan, whether to continue from the committed head, and whether the
/// size was confirmed.
/// </summary>
public sealed record FolderSessionLaunchChoices(
    FolderScanResult Scan,
    bool ContinueFromCommittedHead,
    bool SizeConfirmed)
{
    /// <summary>The paths left out of the session.</summary>
    public IReadOnlyList<string> ExcludedPaths => Scan.EffectiveExclusions;
}

/// <summary>
/// The outcome of a launch attempt; <see cref="LeftNeedsRecovery"/> is raised when a session record was left
/// needing recovery.
/// </summary>
/// <remarks>
/// For a created session, <see cref="AgentLaunched"/> is true only when <see cref="Launch"/> says the agent was
/// launched.
/// </remarks>
public sealed record FolderSessionLaunchOutcome(
    FolderSessionLaunchOutcomeKind Kind,
    Guid? SessionId,
    string? WorkspaceRoot,
    bool AgentLaunched,
    string? Message,
    bool LeftNeedsRecovery,
    FolderAgentLaunchResult? Launch = null)
{
    /// <summary>
    /// Leaves Launch null, so callers that read the reason or refusal get nothing from this
    /// overload; only the flag is known.
    /// </summary>
    public static FolderSessionLaunchOutcome Created(Guid sessionId, string workspaceRoot, bool agentLaunched)
        => new(FolderSessionLaunchOutcomeKind.Created, sessionId, workspaceRoot, agentLaunched, null, false);

    /// <summary>
    /// AgentLaunched is taken from the disposition, so Held, Refused and Failed all yield a created
    /// session with AgentLaunched false while Launch keeps the reason.
    /// </summary>
    public static FolderSessionLaunchOutcome Created(Guid sessionId, string workspaceRoot, FolderAgentLaunchResult launch)
        => new(FolderSessionLaunchOutcomeKind.Created, sessionId, workspaceRoot,
            launch.Disposition == FolderAgentLaunchDisposition.Launched, null, false, launch);

    /// <summary>
    /// A cancellation may still carry the session id when a record was already made, but never a
    /// workspace root or message, and never flags recovery.
    /// </summary>
    public static FolderSessionLaunchOutcome Cancelled(Guid? sessionId)
        => new(FolderSessionLaunchOutcomeKind.Cancelled, sessionId, null, false, null, false);

    /// <summary>
    /// Only this factory can raise LeftNeedsRecovery; the message is required, and the session id
    /// is null when the failure came before any record existed.
    /// </summary>
    public static FolderSessionLaunchOutcome Failed(Guid? sessionId, string message, bool leftNeedsRecovery)
        => new(FolderSessionLaunchOutcomeKind.Failed, sessionId, null, false, message, leftNeedsRecovery);
}

/// <summary>
/// The result of launching the agent into a session, with the reason and refusal when it did not launch.
/// </summary>
public sealed record FolderAgentLaunchResult(
    FolderAgentLaunchDisposition Disposition,
    string? Reason = null,
    FolderSessionRefusal? Refusal = null)
{
    /// <summary>
    /// One shared instance serves every successful launch; being a record, it compares equal to any
    /// other Launched result with no reason or refusal.
    /// </summary>
    public static FolderAgentLaunchResult Launched { get; } = new(FolderAgentLaunchDisposition.Launched);
    /// <summary>The disposition as the onboarding attempt stores it ("launched", "held", "refused").</summary>
    public string RecordedDisposition => Disposition.ToString().ToLowerInvariant();
    public static FolderAgentLaunchResult Held(string reason) => new(FolderAgentLaunchDisposition.Held, reason);
    /// <summary>
    /// The refusal is optional, so a refused launch can carry only a reason.
    /// </summary>
    public static FolderAgentLaunchResult Refused(string reason, FolderSessionRefusal? refusal = null)
        => new(FolderAgentLaunchDisposition.Refused, reason, refusal);
    public static FolderAgentLaunchResult Failed(string reason) => new(FolderAgentLaunchDisposition.Failed, reason);
}

/// <summary>A session launch that was refused, and why in prose.</summary>
public sealed record FolderSessionLaunchRefusal(Guid? SessionId, string? WorkspaceRoot, string Message);
