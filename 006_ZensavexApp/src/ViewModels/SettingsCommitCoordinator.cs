using CommunityToolkit.Mvvm.ComponentModel;
using Zensavex.Domain.Exceptions;
using Zensavex.Domain.ValueObjects;
using Zensavex.App.Services;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The one write queue for the settings screen. Every writer commits through
/// it, so writes reach the disk one at a time, in order, whatever order the
/// user clicks or the writes resolve. Callers may invoke <see cref="CommitAsync" />
/// from their own tasks; the coordinator serialises them into FIFO order.
/// </summary>
public partial class SettingsCommitCoordinator : ObservableObject {
    // The queue tail: each commit records its completion in this task and
    // passes the previous one in, guarded by _gate against two invokers racing
    // past the same tail.
    private readonly object _gate = new();
    private Task _tail = Task.CompletedTask;

    // The states this queue has carried, and the commits queued and not yet
    // finished, in total and per state.
    private readonly HashSet<SettingsSaveState> _states = [];
    private readonly Dictionary<SettingsSaveState, int> _statePending = [];
    private int _pending;

    [ObservableProperty]
    private bool _isWriting;

    /// <summary>
    /// The newest failure summary across the states this queue has carried.
    /// Each area's own state still owns its error, this is what a host
    /// surfaces once for a queue it shares among areas.
    /// </summary>
    [ObservableProperty]
    private string? _errorMessage;

    /// <summary>
    /// Counts failures for any listener that cannot read a value changing twice
    /// in a row as change, such as TextBox.Text on text already set.
    /// </summary>
    public int FailureVersion { get; private set; }

    /// <summary>
    /// How confirmed changes are adopted after a committed write that did not
    /// fail, recovery included, so a failed adoption is retried and reported
    /// rather than stranded.
    /// </summary>
    public Func<SettingsRefresh, Task>? ApplyChangesAsync { get; set; }

    public event Action<SettingsSaveState>? Failed;

    /// <summary>
    /// Queues one commit: clears the state's previous failure, writes, adopts,
    /// then reports completion (<see cref="SettingsSaveState.StatusMessage" />).
    /// Resolves true only when the write succeeds. A failure lands on the
    /// state; a failure in adopting after a successful write lands as
    /// <see cref="SettingsSaveState.ApplyWarning" />: the setting was saved,
    /// there is nothing to retry.
    /// </summary>
    public Task<bool> CommitAsync(
        SettingsSaveState state,
        Func<Task> persist,
        SettingsRefresh refresh = SettingsRefresh.None,
        Action? onCommitted = null,
        Action? onFailed = null,
        Func<Task>? refreshView = null,
        Func<string>? completedLine = null) {
        // Cleared and marked here, at call time rather than when the queue reaches this commit, so
        // the state shows as saving while earlier writes are still ahead of it.
        state.Clear();
        state.IsSaving = true;
        _states.Add(state);

        // The state is passed along so its own pending count, not only the queue's, decides when
        // its IsSaving drops.
        return EnqueueAsync(async () => {
            try {
                await persist();
            } catch (Exception exception) {
                // The caller may be holding a draft of its own to resynchronise
                // from what was actually saved.
                onFailed?.Invoke();

                // Only the failed path sets the shared summary directly. Other states keep their
                // own errors until the next successful commit rebuilds the summary.
                state.ErrorMessage = Describe(exception);
                ErrorMessage = state.ErrorMessage;
                FailureVersion++;
                // A retry re-enters CommitAsync, so it is queued again at the tail behind any
                // later writes rather than jumping ahead of them.
                state.SetRetry(() => CommitAsync(
                    state, persist, refresh, onCommitted, onFailed, refreshView, completedLine));
                Failed?.Invoke(state);

                // False resolves this commit, but the queue still moves on. Later writes run even
                // after a failed one.
                return false;
            }

            // Adopt before announcing: a listener that reacts to "Committed"
            // (an ApplyEditing, a "Restart required") already sees the values
            // this write produced.
            onCommitted?.Invoke();

            try {
                // By this point the write has succeeded. A failure here becomes a warning with an
                // apply-only retry and does not turn the result into false.
                await ApplyAsync(state, refresh, refreshView);
            } catch (Exception exception) {
                SetApplyFailure(state, refresh, refreshView, exception);
            }

            state.StatusMessage = completedLine is null ? "Saved" : completedLine();
            UpdateErrorSummary();

            return true;
        }, state);
    }

    /// <summary>
    /// The warning and the retry are cleared only after every step below completes. A throw leaves
    /// them for SetApplyFailure to replace.
    /// </summary>
    private async Task ApplyAsync(SettingsSaveState state, SettingsRefresh refresh, Func<Task>? refreshView) {
        // The host's own view state first, in the synchronisation being swapped
        // in, so the commands the change invalidates rebuild against that state.
        if (refreshView != null) await refreshView();

        if (refresh != SettingsRefresh.None) {
            // Read into a local once, so the null check and the call use the same delegate even if
            // the property is reassigned.
            var applyChanges = ApplyChangesAsync;

            if (applyChanges != null) await applyChanges(refresh);
        }

        state.ApplyWarning = null;
        state.SetRetry(null);
    }

    private void SetApplyFailure(
        SettingsSaveState state,
        SettingsRefresh refresh,
        Func<Task>? refreshView,
        Exception exception) {
        FailureVersion++;
        state.ApplyWarning = $"Saved; couldn't update the running view. {Describe(exception)}";
        ErrorMessage = state.ApplyWarning;
        // This retry queues only the adoption step, never persist again, so a saved value is not
        // written twice.
        state.SetRetry(async () => {
            state.IsSaving = true;
            await EnqueueAsync(async () => {
                try {
                    await ApplyAsync(state, refresh, refreshView);
                } catch (Exception retryException) {
                    SetApplyFailure(state, refresh, refreshView, retryException);
                }

                UpdateErrorSummary();

                // True because the setting was already saved. A failed re-adoption shows up as a
                // fresh ApplyWarning instead.
                return true;
            }, state);
        });
        Failed?.Invoke(state);
    }

    private Task<bool> EnqueueAsync(Func<Task<bool>> operation, SettingsSaveState state) {
        // With asynchronous continuations, the next queued operation never runs inline inside this
        // one's finally block while the lock's bookkeeping is in progress.
        var completed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Task previous;

        // Reading the tail and replacing it happen as one step. Two callers can never both chain
        // onto the same predecessor, which would let them run concurrently.
        lock (_gate) {
            previous = _tail;

            _tail = completed.Task;
            _pending++;
            _statePending[state] = _statePending.GetValueOrDefault(state) + 1;
        }

        IsWriting = true;

        return Run();

        async Task<bool> Run() {
            await previous;

            try {
                // An operation that throws still reaches the finally. The tail is always
                // completed, so one fault cannot stall every write queued behind it.
                return await operation();
            } finally {
                lock (_gate) {
                    _pending--;
                    _statePending[state]--;
                    // A state with a second commit still queued stays saving. For example, two
                    // queued commits count 2, and IsSaving stays true until the count falls to 0.
                    state.IsSaving = _statePending[state] > 0;
                    IsWriting = _pending > 0;
                }

                state.RetryCommand.NotifyCanExecuteChanged();
                completed.TrySetResult();
            }
        }
    }

    // A failure resolves its commit at once; what matters afterwards is that
    // the writes queued behind it have finished, which the tail says.
    public async Task DrainAsync() {
        // The tail can be replaced while it is being awaited. The loop ends only when the tail
        // awaited is still the newest one, meaning nothing was queued meanwhile.
        while (true) {
            Task tail;

            lock (_gate) tail = _tail;

            await tail;

            lock (_gate) {
                if (ReferenceEquals(tail, _tail)) break;
            }
        }
    }

    private void UpdateErrorSummary() {
        // The first state with an error or warning wins. When every state is clear, the summary
        // becomes null.
        ErrorMessage = _states.Select(s => s.ErrorMessage ?? s.ApplyWarning)
            .FirstOrDefault(x => x != null);
    }

    private static string Describe(Exception exception) =>
        exception is CredentialStoreException store ?
            CredentialErrorText.Describe(store) :
            GitUrlSecurity.RedactText(exception.Message);
}
