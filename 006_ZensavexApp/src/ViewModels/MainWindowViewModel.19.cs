using Zensavex.App.ViewModels.Onboarding;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Diagnostics;

namespace Zensavex.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{

    private static readonly TimeSpan StandaloneSessionContentsTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Pure recomputation of a checklist agent row: reconcile the cached
    /// doctor <see cref="AgentStatusSetupRecord"/> with the in-flight and declined signals. No
    /// service or filesystem touch, so every outcome of the recomputation rule is pinnable
    /// directly. A record with a verdict dominates a decline; the in-flight signal only
    /// matters while the record's state is still unknown.
    /// </summary>
    internal static ChecklistAgentStatus RecomputeAgentStatus(
        string kind,
        AgentStatusSetupRecord? record,
        bool inFlight,
        bool declined)
    {
        // Unknown is the only state that reads inFlight, and declined only counts when no verdict
        // exists (null record or an unlisted state), so a stored result always wins over a
        // decline.
        return record?.State switch
        {
            AgentStatusSetupState.Configured => new ChecklistAgentStatus(
                kind, ChecklistStatusOutcome.On, Reason: null),
            AgentStatusSetupState.NeedsAttention
                when string.Equals(record!.Reason, "needs the zensavex command", StringComparison.Ordinal) =>
                new ChecklistAgentStatus(kind, ChecklistStatusOutcome.NeedsZensavexCli, Reason: null),
            AgentStatusSetupState.NeedsAttention => new ChecklistAgentStatus(
                kind, ChecklistStatusOutcome.Failed, record!.Reason),
            AgentStatusSetupState.Unknown => new ChecklistAgentStatus(
                kind, inFlight ? ChecklistStatusOutcome.Testing : ChecklistStatusOutcome.Unknown),
            AgentStatusSetupState.Unavailable => new ChecklistAgentStatus(
                kind, ChecklistStatusOutcome.Unavailable, record!.Reason),
            null => new ChecklistAgentStatus(
                kind, declined ? ChecklistStatusOutcome.Declined : ChecklistStatusOutcome.NotTested, Reason: null),
            _ => new ChecklistAgentStatus(
                kind, declined ? ChecklistStatusOutcome.Declined : ChecklistStatusOutcome.NotTested, Reason: null),
        };
    }

    /// <summary>
    /// Keyed by SessionKey, with the agent kind and transcript path carried alongside it.
    /// </summary>
    private readonly record struct AgentTabSession(string SessionKey, string AgentKind, string TranscriptPath);

    /// <summary>
    /// A recoverable session found at crash time but not yet acted on. Holds both the
    /// ledger and the parsed snapshot.
    /// </summary>
    private sealed record CrashOffer(
        SessionLedger Ledger,
        SessionSnapshot Snapshot);
}
