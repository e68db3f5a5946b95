using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;

namespace Zensavex.Application.Services.FolderSessions;

// One recorded manifest problem that a session driver turned into its recovery decision.
internal sealed record ManifestRecovery {
    /// <summary>
    /// State the session was in when the problem was found, so a resumed session knows where
    /// recovery starts from.
    /// </summary>
    public required FolderSessionState From { get; init; }
    public required FolderSessionRecoveryReason Reason { get; init; }

    /// <summary>
    /// The manifest's own FolderSessionManifestProblem value, if any.
    /// </summary>
    public FolderSessionManifestProblem? Problem { get; init; }

    /// <summary>
    /// Null when the problem is not tied to a particular apply.
    /// </summary>
    public Guid? ApplyId { get; init; }
    public required DateTime At { get; init; }
    public string? Detail { get; init; }
}

// A launch that was actually issued, not merely recorded as Launching.
internal sealed record ManifestLaunch {
    /// <summary>
    /// Both harness fields are optional, so a launch record may carry only the profile.
    /// </summary>
    public string? HarnessKind { get; init; }
    public string? HarnessCommand { get; init; }
    public Guid? ClaudeProfileId { get; init; }
}

// A cleanup the user has asked for.
internal sealed record ManifestCleanup {
    // When the request was accepted.
    public required DateTime RequestedAt { get; init; }
    public required FolderSessionCleanupReason Reason { get; init; }
    /// <summary>
    /// When true, cleanup leaves branches that are not yet merged in place.
    /// </summary>
    public required bool KeepUnmergedBranches { get; init; }
}

// A path the user excluded before the apply that recorded it.
internal sealed record ManifestExclusion {
    public required string Path { get; init; }
    /// <summary>
    /// Needed because the path alone does not say whether to exclude one file or a whole folder.
    /// </summary>
    public required bool IsDirectory { get; init; }
}
