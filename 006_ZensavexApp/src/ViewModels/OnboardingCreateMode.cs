/*
 * Models what an onboarding create flow reserves (a terminal slot or a session id) and bundles the
 * create inputs with save and failure callbacks, choosing which standalone session id to reserve.
 */
using Zensavex.Application.Services;
using Zensavex.Application.Services.Onboarding;

namespace Zensavex.App.ViewModels;

public abstract record OnboardingReservation
{
    /// <summary>
    /// The private constructor lets only the nested records derive, so these three are the only
    /// reservation kinds.
    /// </summary>
    private OnboardingReservation()
    {
    }

    public sealed record Worktree(ReservedTerminalSlot Slot) : OnboardingReservation;
    public sealed record FolderSession(Guid SessionId) : OnboardingReservation;
    public sealed record Standalone(Guid SessionId) : OnboardingReservation;
}

public sealed record OnboardingCreateMode(
    OnboardingCreateIntent Intent,
    string AgentKind,
    IReadOnlyList<StarterTask> Starters,
    OnboardingCreateStatusFacts StatusFacts,
    OnboardingAttempt? RetryOf,
    Func<OnboardingReservation, CreateWorkspaceDialogResult, string, Task> SaveAttemptAsync,
    Func<string, Task> SaveDraftAsync,
    Action<Exception>? OnCreateFailed = null)
{
    /// <summary>
    /// A retry whose earlier attempt holds a non-empty standalone session id reuses it; any other
    /// case gets a new Guid.
    /// </summary>
    internal Guid StandaloneSessionIdToReserve()
    {
        if (Intent == OnboardingCreateIntent.Retry && RetryOf?.StandaloneSessionId is { } retryId && retryId != Guid.Empty)
        {
            return retryId;
        }

        return Guid.NewGuid();
    }
}
