/*
 * Holds three experimental boolean settings as observable properties and persists them through a
 * freshly scoped ISettingsService for each load or save. LoadAsync reads the settings and records
 * a baseline. After that, every toggle change fires its partial change hook, which routes to
 * AutoSave and the shared commit coordinator. A successful commit folds only that toggle into the
 * baseline, while a failed or cancelled one restores the baseline value. SaveAsync writes all
 * three at once, and HasUnsavedChanges compares the live tuple with the baseline.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Zensavex.Application.Services;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Backs the Experimental settings page: lists opt-in features. Each
/// toggle auto-saves immediately via the shared <see cref="SettingsCommitCoordinator"/>,
/// with flash/cancel/close-guard.
/// </summary>
public partial class ExperimentalSettingsViewModel : ViewModelBase, IClosableViewModel
{
    /// <summary>
    /// False until LoadAsync finishes, so the property assignments made while loading do not start
    /// auto-saves.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Set only while a revert reassigns a property, so the resulting change hook does not save the
    /// restored value.
    /// </summary>
    private bool _suppressAutosave;
    private readonly IServiceScopeFactory _scopeFactory;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    private bool _showCoauthors;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    private bool _updateBaseBranchOnCreate;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    private bool _showAutomation;

    [ObservableProperty] private string? _statusMessage;

    public SettingsCommitCoordinator Commits { get; set; } = null!;

    public bool IsExperimentalEnabled => BuildInfo.ExperimentalFeaturesEnabled;

    /// <summary>
    /// Tuple inequality compares element by element. With baseline (false, true, false), turning
    /// coauthors on makes this true until that toggle's save commits.
    /// </summary>
    public bool HasUnsavedChanges => _baseline != CurrentValues();

    public Action? RequestClose { get; set; }

    /// <summary>Per-toggle save state so auto-saving one toggle flashes only its own row.</summary>
    public SettingsSaveState CoauthorsState { get; } = new();
    public SettingsSaveState UpdateBaseState { get; } = new();
    public SettingsSaveState AutomationState { get; } = new();

    private (bool coauthors, bool updateBase, bool automation) _baseline;

    public ExperimentalSettingsViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    [RelayCommand]
    public Task LoadAsync() => RunGuardedAsync(async () =>
    {
        // Cleared first so a reload does not auto-save the values it reads back.
        _loaded = false;
        using var scope = _scopeFactory.CreateScope();
        var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
        ShowCoauthors = await settings.GetBoolAsync("experimental.coauthors");
        UpdateBaseBranchOnCreate = await settings.GetBoolAsync("workspace.updateBaseBranchOnCreate");
        ShowAutomation = await settings.GetBoolAsync("experimental.automation");
        // The baseline follows the loaded values, so a fresh load reports no unsaved changes.
        CaptureBaseline();
        _loaded = true;
    });

    [RelayCommand]
    public Task SaveAsync()
    {
        // Cleared before the guarded run so an earlier "Saved." does not linger while this save
        // runs or if it fails.
        StatusMessage = null;
        return RunGuardedAsync(async () =>
        {
            using var scope = _scopeFactory.CreateScope();
            var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            await settings.SetBoolAsync("experimental.coauthors", ShowCoauthors);
            await settings.SetBoolAsync("workspace.updateBaseBranchOnCreate", UpdateBaseBranchOnCreate);
            await settings.SetBoolAsync("experimental.automation", ShowAutomation);
            CaptureBaseline();
            StatusMessage = "Saved.";
        });
    }

    [RelayCommand]
    private void Close() => RequestClose?.Invoke();

    private (bool coauthors, bool updateBase, bool automation) CurrentValues()
        => (ShowCoauthors, UpdateBaseBranchOnCreate, ShowAutomation);

    private void CaptureBaseline()
    {
        _baseline = CurrentValues();
        OnPropertyChanged(nameof(HasUnsavedChanges));
    }

    // Toggle-only dialog: nothing here can hold unsaved text.
    public bool HasPendingTextChanges => false;
    public void DiscardTextChanges() { }

    /// <summary>
    /// Fire-and-forget auto-save for one toggle: persist <paramref name="value"/>,
    /// then either advance the baseline (saved) or revert the value (failed/cancelled,
    /// not a silent desync). `_suppressAutosave` guards the revert from re-saving.
    /// Each call passes its own baseline/revert so toggles stay independent.
    /// </summary>
    private void AutoSave(SettingsSaveState state, string key, bool value, Action committed, Action revert)
    {
        // Returns early during load, during a revert, or before the coordinator is assigned. In
        // those cases the new value is neither saved nor reverted.
        if (!_loaded || _suppressAutosave || Commits == null) return;
        // The returned task is discarded, so the outcome reaches this view model only through the
        // onSaved and onNotSaved callbacks.
        _ = Commits.CommitAsync(
            state,
            async () =>
            {
                using var scope = _scopeFactory.CreateScope();
                await scope.ServiceProvider.GetRequiredService<ISettingsService>().SetBoolAsync(key, value);
            },
            SettingsRefresh.Experimental,
            onSaved: () =>
            {
                // After the baseline takes the saved value, revert assigns that same value, so the
                // toggle matches what was persisted without starting another save.
                committed();
                _suppressAutosave = true;
                try { revert(); }
                finally { _suppressAutosave = false; }
                // Raised explicitly because assigning _baseline inside committed does not notify
                // the view.
                OnPropertyChanged(nameof(HasUnsavedChanges));
            },
            onNotSaved: () =>
            {
                // Restores the last committed value, and the suppression flag stops the change
                // hook from persisting it again.
                _suppressAutosave = true;
                try { revert(); }
                finally { _suppressAutosave = false; }
            });
    }

    partial void OnShowCoauthorsChanged(bool value)
        => AutoSave(CoauthorsState, "experimental.coauthors", value,
            committed: () => _baseline = (value, _baseline.updateBase, _baseline.automation),
            revert: () => ShowCoauthors = _baseline.coauthors);

    partial void OnUpdateBaseBranchOnCreateChanged(bool value)
        => AutoSave(UpdateBaseState, "workspace.updateBaseBranchOnCreate", value,
            committed: () => _baseline = (_baseline.coauthors, value, _baseline.automation),
            revert: () => UpdateBaseBranchOnCreate = _baseline.updateBase);

    partial void OnShowAutomationChanged(bool value)
        => AutoSave(AutomationState, "experimental.automation", value,
            committed: () => _baseline = (_baseline.coauthors, _baseline.updateBase, value),
            revert: () => ShowAutomation = _baseline.automation);
}
