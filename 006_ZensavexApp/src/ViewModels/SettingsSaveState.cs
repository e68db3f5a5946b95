using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Shared busy/error plumbing for settings commits: mirrors the save state's busy flag and error
/// message onto the owning view-model while a commit runs through the coordinator.
/// </summary>
internal static class SettingsActionRunner
{
    private static readonly ConditionalWeakTable<SettingsSaveState, ViewModelBase> Owners = [];

    public static async Task RunAsync(ViewModelBase owner, SettingsCommitCoordinator? coordinator,
        SettingsSaveState state, Func<Task> operation, SettingsRefresh refresh, Func<Task>? refreshView = null)
    {
        // The table keys the handler hookup on the state, so repeated runs with the same state
        // subscribe only once; the first owner seen stays the one that receives busy and error
        // updates.
        Owners.GetValue(state, _ =>
        {
            state.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(SettingsSaveState.IsSaving)) owner.IsBusy = state.IsSaving;
                if (e.PropertyName == nameof(SettingsSaveState.ErrorMessage)) owner.ErrorMessage = state.ErrorMessage;
            };
            return owner;
        });
        // Set before the commit starts so the owner shows busy even if the state's IsSaving does
        // not change.
        owner.IsBusy = true;
        owner.ErrorMessage = null;
        try
        {
            await (coordinator ?? new SettingsCommitCoordinator()).CommitAsync(state, operation, refresh,
                refreshView: refreshView);
            // Copied after the await so the owner ends with the state's final error even if no
            // change event fired.
            owner.ErrorMessage = state.ErrorMessage;
        }
        finally
        {
            // Always cleared, including when the commit throws, so the owner is never left busy.
            owner.IsBusy = false;
        }
    }
}

/// <summary>Saving, error, warning and retry state of a settings commit.</summary>
public partial class SettingsSaveState : ObservableObject
{
    private Func<Task>? _retry;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RetryCommand))]
    private bool isSaving;

    [ObservableProperty]
    private string? errorMessage;

    /// <summary>Transient non-fatal notice shown while the dialog stays open, distinct from
    /// <see cref="ErrorMessage"/>/Retry.</summary>
    [ObservableProperty]
    private string? applyWarning;

    /// <summary>Transient (non-error) notice shown while a background save is still running;
    /// cleared by <c>Clear()</c>.</summary>
    [ObservableProperty]
    private string? statusMessage;

    public IAsyncRelayCommand RetryCommand { get; }

    public bool CanRetry
    {
        // Retry is unavailable while a save is running, and OnIsSavingChanged re-raises this so
        // bindings follow.
        get => _retry is not null && !IsSaving;
    }

    public SettingsSaveState()
    {
        RetryCommand = new AsyncRelayCommand(async () =>
        {
            // Captured locally so a SetRetry call during execution cannot swap the delegate
            // mid-run.
            var retry = _retry;
            if (retry is not null) await retry();
        }, () => CanRetry);
    }

    internal void SetRetry(Func<Task>? retry)
    {
        _retry = retry;
        OnPropertyChanged(nameof(CanRetry));
        RetryCommand.NotifyCanExecuteChanged();
    }

    public void Clear()
    {
        ErrorMessage = null;
        ApplyWarning = null;
        StatusMessage = null;
        // Dropping the retry delegate also disables RetryCommand.
        SetRetry(null);
    }

    partial void OnIsSavingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanRetry));
    }
}
