using Avalonia.Threading;
using Zensavex.App.Services;
using Zensavex.Domain;
using Serilog;

namespace Zensavex.App.ViewModels.Onboarding;

/// <summary>
/// How the dialog closed, together with the setup target it ended with, if any.
/// </summary>
public sealed record OnboardingDialogResult(OnboardingExit Exit, SetupTarget? Target = null);

/// <summary>
/// Callbacks the onboarding screens use to move the dialog forward to the next
/// step or back to an earlier one.
/// </summary>
public sealed record OnboardingDialogHost(
    Func<string, Task> AdvanceToHostAsync,
    Func<OnboardingScreenResult.CodeHostDone, Task> AdvanceToAccountAsync,
    Func<Task> AdvanceToProjectAsync,
    Func<Task> ReturnToAgentsAsync,
    Func<Task> ReturnToHostAsync);
