using Zensavex.App.ViewModels.Onboarding;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Diagnostics;

namespace Zensavex.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{

    private static readonly TimeSpan StandaloneSessionContentsTimeout = TimeSpan.FromSeconds(5);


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
