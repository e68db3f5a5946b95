using Zensavex.Application.Services.Onboarding;

namespace Zensavex.App.ViewModels;

public partial class OnboardingViewModel
{
    /// <summary>Posted by the setup store when its state changes elsewhere: copies the snapshot onto the setup flags.</summary>
    internal void ApplySetupState(OnboardingSetupSnapshot snapshot)
    {
        SetupEligible = snapshot.Eligible;
        SetupState = snapshot.State;
        SetupStep = snapshot.Step;
        SetupAgentKind = snapshot.AgentKind;
        SetupTargetKind = snapshot.TargetKind;
        SetupTargetId = snapshot.TargetId;
        HasSetupAttempt = snapshot.Attempt is not null;
        ChecklistDismissed = snapshot.ChecklistDismissed;
    }
}
