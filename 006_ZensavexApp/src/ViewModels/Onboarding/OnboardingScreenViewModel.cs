using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels.Onboarding;

/// <summary>
/// The outcome a screen reports through Completed. The flow
/// awaits it and decides what comes next, so any screen can be
/// reused unchanged by a new flow.
/// </summary>
public abstract record OnboardingScreenResult
{
    /// <summary>
    /// Skipped, Saved and Cancelled carry no data; the flow tells them apart by type alone.
    /// </summary>
    public sealed record Skipped : OnboardingScreenResult;
    public sealed record FinishLater : OnboardingScreenResult;
    public sealed record AgentChosen(string AgentKind) : OnboardingScreenResult;
    public sealed record CodeHostDone(
        CodeHostChoice Choice,
        string Summary = null) : OnboardingScreenResult;
    public sealed record ZensavexAccountStepDone(bool SignedIn) : OnboardingScreenResult;
    public sealed record ProjectChosen(SetupTarget Target) : OnboardingScreenResult;
    public sealed record Saved : OnboardingScreenResult;
    public sealed record Cancelled : OnboardingScreenResult;
}

/// <summary>
/// How a project's code host is chosen during onboarding.
/// </summary>
public abstract record CodeHostChoice
{
    /// <summary>
    /// No decision about a code host — detection or a later
    /// step decides. The default when no choice was made.
    /// </summary>
    public static CodeHostChoice Default { get; } = new Auto();

    /// <summary>
    /// Auto is what Default holds, so Auto means the user made no choice.
    /// </summary>
    public sealed record Auto : CodeHostChoice;
    /// <summary>
    /// Use the given host account for the project.
    /// </summary>
    public sealed record Account(Guid AccountId) : CodeHostChoice;
    public sealed record LocalOnly : CodeHostChoice;
}

/// <summary>
/// The target that onboarding sets up; <see cref="NoProject"/>
/// stands for no project at all (kind <c>none</c>).
/// </summary>
public sealed record SetupTarget(string Kind, Guid Id, string DisplayName)
{
    /// <summary>
    /// Whether a target means "no project" is decided by its kind alone; Id and DisplayName are not
    /// checked.
    /// </summary>
    public bool IsNoProject => Zensavex.Application.Services.Onboarding.OnboardingTargetKinds.IsNone(Kind);
    /// <summary>
    /// Guid.Empty marks the absence of a real project; it is not an identifier to look up.
    /// </summary>
    public static SetupTarget NoProject { get; }
        = new("none", Guid.Empty, "No project");
}

/// <summary>
/// One full-pane screen of the onboarding wizard. The flow loads
/// it into the editor pane and awaits <see cref="Completed"/>.
/// </summary>
public abstract class OnboardingScreenViewModel : ObservableObject
{
    /// <summary>
    /// Raised when the user finishes or cancels the screen.
    /// </summary>
    public event Action<OnboardingScreenResult> Completed;

    /// <summary>
    /// With no subscriber the result is dropped silently, so the flow must subscribe before the
    /// screen can finish.
    /// </summary>
    protected void Complete(OnboardingScreenResult result) => Completed?.Invoke(result);

    /// <summary>
    /// Load and refresh whatever the screen displays.
    /// Called by the flow after the view is loaded.
    /// </summary>
    public virtual Task ActivateAsync() => Task.CompletedTask;

    /// <summary>
    /// Release subscriptions. Screens without any need not
    /// override this.
    /// </summary>
    public virtual void Deactivate() { }
}
