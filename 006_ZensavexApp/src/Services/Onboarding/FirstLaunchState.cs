using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zensavex.App.Services.Onboarding;

/// <summary>
/// None is the zero value, so an unset or default field reads as None.
/// </summary>
internal enum FirstLaunchState
{
    None,
    NoWorkspace,
    Starting,
    Held,
    Refused,
    Failed,
    NeedsRecovery,
    StartAgent,
    Uncertain,
    WorkspaceGone,
    CheckFailed,
    Confirmed
}

/// <summary>
/// The verdict on the first-launch attempt: which attempt it is for, the state it is in, why
/// (when the state needs a reason), and the workspace or folder session it started in.
/// </summary>
internal sealed record FirstLaunchStatus(
    Guid? AttemptId,
    FirstLaunchState State,
    string? Reason = null,
    string? WorkspacePath = null,
    Guid? FolderSessionId = null)
{
    /// <summary>No attempt: nothing to show.</summary>
    public static FirstLaunchStatus None { get; } = new(null, FirstLaunchState.None);

    /// <summary>The attempt has a workspace to point at.</summary>
    public bool HasWorkspace => !string.IsNullOrEmpty(WorkspacePath);
}
