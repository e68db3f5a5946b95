/*
 * Declares a tone for a checklist status and the outcomes that status can report; None or Neutral
 * is the default of each.
 */
using Zensavex.App.Services;
using Zensavex.App.Services.Onboarding;

namespace Zensavex.App.ViewModels.Onboarding;

public enum ChecklistStatusTone
{
    Neutral,
    Good,
    Attention,
    Bad
}

internal enum ChecklistStatusOutcome
{
    None,
    InFlight,
    On,
    AwaitingTrust,
    Failed,
    NeedsZensavexCli,
    Interrupted,
    Unavailable,
    Declined,
    NotApplicable
}
