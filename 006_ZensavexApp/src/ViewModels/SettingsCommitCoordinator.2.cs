/*
 * Runs settings saves one at a time by chaining each job onto the task of the job queued before
 * it. CommitAsync persists a change and then applies view refreshes. A persist failure records a
 * message, raises FailureVersion, attaches a full retry to the state and raises Failed.
 * EnqueueAsync updates shared counters under one lock, and these drive IsWriting and each state's
 * IsSaving. DrainAsync waits until no newer job has been queued.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zensavex.Domain.Exceptions;
using Zensavex.Domain.ValueObjects;
using Zensavex.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

public partial class SettingsCommitCoordinator : ObservableObject
{
    private readonly object _gate = new();
    /// <summary>
    /// Completion task of the most recently queued job; the next job awaits it before running.
    /// </summary>
    private Task _tail = Task.CompletedTask;
    private int _pending;
    private readonly HashSet<SettingsSaveState> _states = [];
    /// <summary>
    /// Counts queued jobs per state, so IsSaving stays true while saves for one state overlap: two
    /// commits make it 2, and when the first finishes it is 1 and IsSaving stays true.
    /// </summary>
    private readonly Dictionary<SettingsSaveState, int> _statePending = [];
    [ObservableProperty]
    private bool isWriting;
    [ObservableProperty]
    private string? errorMessage;
    public int FailureVersion { get; private set; }

    public event Action<SettingsSaveState>? Failed;

    public Func<SettingsRefresh, Task>? ApplyChangesAsync { get; set; }

    public Task<bool> CommitAsync(
        SettingsSaveState state,
        Func<Task> persist,
        SettingsRefresh refresh = SettingsRefresh.None,
        Action? onCommitted = null,
        Action? onFailed = null,
        Func<Task>? refreshView = null)
    {
        state.Clear();
        state.IsSaving = true;
        _states.Add(state);
        return EnqueueAsync(async () =>
        {
            // Cleared again because a job queued earlier for this state may have set messages
            // while this one waited.
            state.Clear();
            try { await persist(); }
            catch (Exception ex)
            {
                onFailed?.Invoke();
                state.ErrorMessage = Describe(ex);
                ErrorMessage = state.ErrorMessage;
                FailureVersion++;
                // The retry repeats the whole commit with the same arguments, persisting again.
                state.SetRetry(() => CommitAsync(state, persist, refresh, onCommitted, onFailed, refreshView));
                Failed?.Invoke(state);
                return false;
            }

            try
            {
                onCommitted?.Invoke();
                await ApplyAsync(state, refresh, refreshView);
            }
            catch (Exception ex) { SetApplyFailure(state, refresh, refreshView, ex); }

            state.StatusMessage = "Saved";
            UpdateErrorSummary();
            return true;
        }, state);
    }

    private async Task ApplyAsync(SettingsSaveState state, SettingsRefresh refresh, Func<Task>? refreshView)
    {
        if (refreshView is not null) await refreshView();
        // ApplyChangesAsync runs only when a refresh other than None was requested and a handler
        // is set.
        if (refresh != SettingsRefresh.None && ApplyChangesAsync is { } applyChanges) await applyChanges(refresh);
        state.ApplyWarning = null;
        state.SetRetry(null);
    }

    private void SetApplyFailure(
        SettingsSaveState state,
        SettingsRefresh refresh,
        Func<Task>? refreshView,
        Exception ex)
    {
        FailureVersion++;
        state.ApplyWarning = "Saved; couldn't update the running view. " + Describe(ex);
        ErrorMessage = state.ApplyWarning;
        // This retry only reapplies the refresh without persisting again, and goes through the
        // queue so it never overlaps other writes.
        state.SetRetry(async () =>
        {
            state.IsSaving = true;
            await EnqueueAsync(async () =>
            {
                try { await ApplyAsync(state, refresh, refreshView); }
                catch (Exception retryException) { SetApplyFailure(state, refresh, refreshView, retryException); }
                UpdateErrorSummary();
                return true;
            }, state);
        });
        Failed?.Invoke(state);
    }

    private Task<bool> EnqueueAsync(Func<Task<bool>> operation, SettingsSaveState state)
    {
        // Asynchronous continuations keep the next job from running inline inside TrySetResult.
        var completed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Task previous;
        lock (_gate)
        {
            previous = _tail;
            // Swapping the tail under the lock makes jobs run in the order they were enqueued.
            _tail = completed.Task;
            _pending++;
            _statePending[state] = _statePending.GetValueOrDefault(state) + 1;
        }
        IsWriting = true;
        return RunAsync();
        async Task<bool> RunAsync()
        {
            await previous;
            try { return await operation(); }
            finally
            {
                lock (_gate)
                {
                    _pending--;
                    _statePending[state]--;
                    state.IsSaving = _statePending[state] != 0;
                    IsWriting = _pending != 0;
                }
                state.RetryCommand.NotifyCanExecuteChanged();
                // The signal is in finally, so a throwing operation still releases the next job;
                // previous only ever completes successfully.
                completed.TrySetResult();
            }
        }
    }

    public async Task DrainAsync()
    {
        while (true)
        {
            Task tail; lock (_gate) tail = _tail;
            await tail;
            // If another job was enqueued while waiting, loop and wait for that one too.
            lock (_gate) if (ReferenceEquals(tail, _tail)) return;
        }
    }

    private void UpdateErrorSummary()
    {
        // Shows the first error or warning found in set enumeration order, or null when no state
        // has one.
        ErrorMessage = _states.Select(s => s.ErrorMessage ?? s.ApplyWarning).FirstOrDefault(x => x is not null);
    }

    private static string Describe(Exception exception) => exception is CredentialStoreException credentialException
        ? CredentialErrorText.Describe(credentialException)
        : GitUrlSecurity.RedactText(exception.Message);
}
