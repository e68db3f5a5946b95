
namespace Zensavex.Application.Services.Automation.Setup;

/// Builds and holds the conversation a new person has with the guide
/// about which workflow they want.
public sealed partial class WorkflowSetupSession
{
    /// Leaves a failed state and carries on from where the session
    /// stood. A different analyzer can be given for the new attempt;
    /// after a timeout with the same one, the next digest is sent
    /// smaller.
    public async Task RetryAsync(SetupAnalyzer? other, CancellationToken ct)
    {
        // Only a failed session has anything to retry; any other phase returns without a change.
        if (Snapshot.Phase != SetupPhase.Failed)
        {
            return;
        }

        // Read before the state is reset below, which clears the failure and would lose it.
        var failure = Snapshot.Failure;
        var pending = _state.PendingText;
        // With no stored resume phase this falls back to the enum's default value.
        var resume = _state.ResumePhase.GetValueOrDefault();
        Set(s => s with
        {
            Snapshot = s.Snapshot with
            {
                Failure = null,
                Phase = resume,
                Analyzer = other ?? s.Snapshot.Analyzer
            }
        }, true);

        // A new analyzer gets a fresh attempt at the same size; only a timeout with the same one
        // shrinks the next digest.
        if (other is null && failure?.Kind == SetupFailureKind.Timeout)
        {
            _shrinkNext = true;
            // Measured from the digest that timed out; with no digest the previous size is kept.
            _shrinkFrom = Digest?.Text.Length ?? _shrinkFrom;
            // Without both the discovery and an outcome, cached results are dropped so the next
            // attempt rebuilds them.
            if (Snapshot.Discovery is null || _outcome is null)
            {
                _outcome = null;
                _facts = null;
            }
        }

        // A history-mode session with no proposal yet and no pending text reruns the analysis
        // instead of a model turn.
        if (Snapshot.Mode == SetupMode.History && Snapshot.Proposal is null && pending is null)
        {
            await AnalyzeHistoryAsync(null, ct).ConfigureAwait(false);
            return;
        }

        await ModelTurnAsync(pending, ct, null, null).ConfigureAwait(false);
    }
}
