/*
 * Declares the outcomes of launching an agent or a folder session, the recovery kinds and actions
 * a folder session can offer, onboarding create intents, and first-launch run results.
 */
namespace Zensavex.App.ViewModels;

public enum FolderAgentLaunchDisposition
{
    Launched,
    Held,
    Refused,
    Failed
}

public enum FolderSessionLaunchOutcomeKind
{
    Created,
    Cancelled,
    Failed
}

/// <summary>
/// Eleven actions cover the recovery paths, from rolling back or finishing an apply to relaunching
/// the agent.
/// </summary>
public enum FolderSessionRecoveryAction
{
    RollBack,
    FinishApplying,
    ShowBackups,
    MarkAsFixed,
    Discard,
    ShowFolder,
    Forget,
    RetryCleanup,
    ReviewChanges,
    RelaunchAgent,
    Resolve
}

public enum FolderSessionRecoveryKind
{
    Apply,
    Preparation,
    Unreadable,
    NewerSchema,
    CleanupPending,
    OpenElsewhere,
    StoppedWithZensavex,
    PendingMerge
}

public enum OnboardingCreateIntent
{
    First,
    Retry,
    StartOver
}

internal enum FirstLaunchRunResult
{
    TerminalShown,
    Cancelled,
    CreateFailed,
    Held,
    Refused,
    LaunchFailed,
    TargetCleared,
    NoOwner,
    CheckFailed,
    NoAttempt,
    Busy
}
