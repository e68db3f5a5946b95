/*
 * Declares the modes an onboarding dialog opens in and the ways it can be left, from skipped to
 * saved or cancelled.
 */
using Zensavex.App.Services;
using Zensavex.App.Services.Onboarding;
using Zensavex.App.ViewModels;
using Zensavex.Domain;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels.Onboarding;

public enum OnboardingDialogMode
{
    Setup,
    AgentsStandalone,
    AddProjects
}

public enum OnboardingExit
{
    Skipped,
    Closed,
    FinishLater,
    Continue,
    Saved,
    Cancelled
}
