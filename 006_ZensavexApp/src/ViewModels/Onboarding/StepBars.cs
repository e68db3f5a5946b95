/*
 * Declares the first-launch line's actions and strip modes, and an onboarding status line's kinds
 * and tones.
 */
using Zensavex.App.Services.Onboarding;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels.Onboarding;

public enum FirstLaunchLineAction
{
    None,
    StartAgent,
    Retry,
    OpenToRecover
}

public enum FirstLaunchStripMode
{
    Starting,
    Uncertain,
    Failed
}

public enum OnboardingStatusLineKind
{
    None,
    Tick,
    On,
    AwaitingTrust,
    BuiltIn,
    InFlight,
    Failed,
    NeedsZensavexCli,
    Unavailable
}

/// <summary>
/// This enum has the same four members, in the same order, as ChecklistStatusTone.
/// </summary>
public enum OnboardingStatusTone
{
    Neutral,
    Good,
    Attention,
    Bad
}
