namespace Zensavex.Application.Services;

// Application-layer mutex for inbox sync work — both the PR sync
// (InboxPrService.SyncAllAsync / SyncForAccountAsync) and the cross-account
// mention scan (PrReviewNotificationService.SyncAllAsync) do non-atomic
// "lookup-or-create" upserts that race when two callers (the periodic
// IntegrationSyncWorker tick and the IRpcSessionBus.ClientConnected startup
// kick) overlap, producing duplicate inbox rows keyed by the same 
// PullRequestId. The previous gate (a private static semaphore inside
// RchNotificationService) only protected the four methods that class owned
// and left the two new mention methods racing on their own — symptom: two
// "someone commented X" rows for the same PR thread, one actionable and one
// permanently stuck Unread. Hoisting the gate to a DI singleton lets every
// inbox-sync caller acquire the same lock; misses here used to produce
// duplicate inbox rows after startup.
public interface IInboxSyncGate
{
    // Acquire the shared lock. The returned object must be disposed exactly
    // when the work completes — disposing releases the next caller. Cancellation
    // while waiting surfaces as OperationCanceledException per
    // SemaphoreSlim.WaitAsync's contract.
    Task<IDisposable> AcquireAsync(CancellationToken cancellationToken = default);
}
