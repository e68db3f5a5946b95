using System;
using System.Collections.Generic;
using System.Linq;
using Zensavex.Application.Dto.FolderSessions;

namespace Zensavex.App.ViewModels;

/// <summary>Everything needed to start a folder session, copied off the folder node as a plain record.</summary>
/// <param name="ExistingSessionNames">The friendly names of the sessions that already exist under the folder.</param>
public sealed record FolderSessionLaunchTarget(
    Guid FolderId,
    string SourceRoot,
    string DisplayName,
    bool UseFolderModeInsideRepository,
    IReadOnlyList<string> ExistingSessionNames)
{
    /// <summary>
    /// Copies the folder's values at call time, so later edits to the folder node don't reach a
    /// launch already under way. Folder mode is chosen whenever the folder sits inside a repository
    /// root.
    /// </summary>
    public static FolderSessionLaunchTarget For(FolderNodeViewModel folder) => new(
        folder.Id,
        folder.CanonicalPath,
        folder.DisplayName,
        UseFolderModeInsideRepository: folder.InsideRepositoryRoot is not null,
        ExistingSessionNames: folder.Sessions.Select(s => s.DisplayName).ToList());
}

/// <summary>What the start flow decided before it ran a session: the scan it walked, and the two questions it had to ask on the way.</summary>
public sealed record FolderSessionLaunchChoices(
    FolderScanResult Scan,
    bool ContinueFromCommittedHead,
    bool SizeConfirmed)
{
    /// <summary>The exclusions the scan settled on.</summary>
    public IReadOnlyList<string> ExcludedPaths => Scan.EffectiveExclusions;
}

/// <summary>How a single folder session's start flow ended.</summary>
public sealed record FolderSessionLaunchOutcome(
    FolderSessionLaunchOutcomeKind Kind,
    Guid? SessionId,
    string? WorkspaceRoot,
    bool AgentLaunched,
    string? Message,
    bool LeftNeedsRecovery)
{
    /// <summary>
    /// Only a created outcome carries a workspace root and can report an agent launch.
    /// </summary>
    public static FolderSessionLaunchOutcome Created(Guid sessionId, string workspaceRoot, bool agentLaunched) =>
        new(FolderSessionLaunchOutcomeKind.Created, sessionId, workspaceRoot, agentLaunched, null, false);

    /// <summary>
    /// Cancelling keeps the session id when one was already made, but never claims an agent launch.
    /// </summary>
    public static FolderSessionLaunchOutcome Cancelled(Guid? sessionId) =>
        new(FolderSessionLaunchOutcomeKind.Cancelled, sessionId, null, false, null, false);

    /// <summary>
    /// A failure may still name a session, and says whether that session was left needing recovery.
    /// </summary>
    public static FolderSessionLaunchOutcome Failed(Guid? sessionId, string message, bool leftNeedsRecovery) =>
        new(FolderSessionLaunchOutcomeKind.Failed, sessionId, null, false, message, leftNeedsRecovery);
}

/// <summary>Why a folder session could not be started, with the session and workspace it concerns when known.</summary>
public sealed record FolderSessionLaunchRefusal(Guid? SessionId, string? WorkspaceRoot, string Message);

/// <summary>A resolved merge decision paired with the session that was reviewed.</summary>
public sealed record FolderSessionPendingMerge(string RelativePath, Guid? SessionWorktreeId, string? SourceBranch);
