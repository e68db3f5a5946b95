/*
 * Backs a settings page of three boolean options, each read from and written to a settings service
 * under a fixed key through a new DI scope. LoadAsync fills the properties and records a baseline.
 * After that, each property change goes through AutoSave, which hands that one key's write to the
 * commit coordinator. On success the key's baseline moves to the new value; on failure the
 * property goes back to its baseline. SaveAsync writes all three keys at once and re-baselines,
 * and HasUnsavedChanges compares current values with the baseline.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zensavex.Application.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

public partial class ExperimentalSettingsViewModel : ViewModelBase, IClosableViewModel
{
    /// <summary>
    /// Stays false while LoadAsync assigns the properties, so the change hooks don't send the
    /// loaded values back as autosaves.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Set only while a revert assigns a property, so that assignment doesn't start another
    /// autosave.
    /// </summary>
    private bool _suppressAutosave;
    private readonly IServiceScopeFactory _scopeFactory;
    private bool _isolatedFolderSessionsBaseline;

    public SettingsCommitCoordinator? Commits { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    private bool showCoauthors;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    [NotifyPropertyChangedFor(nameof(ShowIsolatedFolderSessionSettings))]
    private bool isolatedFolderSessions;

    /// <summary>
    /// Needs both the build-wide experimental switch and the user's own opt-in.
    /// </summary>
    public bool ShowIsolatedFolderSessionSettings => IsExperimentalEnabled && IsolatedFolderSessions;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    private bool updateBaseBranchOnCreate;

    [ObservableProperty]
    private string? statusMessage;

    public bool IsExperimentalEnabled => BuildInfo.ExperimentalFeaturesEnabled;

    public SettingsSaveState CoauthorsState { get; } = new();
    public SettingsSaveState IsolatedFolderSessionsState { get; } = new();
    public SettingsSaveState UpdateBaseState { get; } = new();

    public bool HasUnsavedChanges
    {
        get
        {
            var (c, b) = _baseline;
            var (c2, b2) = CurrentValues();
            // Example: with baseline (false, false), turning ShowCoauthors on gives (true, false),
            // so this stays true until a commit or CaptureBaseline moves the baseline.
            return c != c2 || b != b2 || _isolatedFolderSessionsBaseline != IsolatedFolderSessions;
        }
    }

    public Action? RequestClose { get; set; }

    public ExperimentalSettingsViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    [RelayCommand]
    public Task LoadAsync()
    {
        return RunGuardedAsync(async () =>
        {
            _loaded = false;
            using var scope = _scopeFactory.CreateScope();
            var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            ShowCoauthors = await settings.GetBoolAsync("experimental.coauthors", false);
            IsolatedFolderSessions = await settings.GetBoolAsync("experimental.isolatedFolderSessions", false);
            UpdateBaseBranchOnCreate = await settings.GetBoolAsync("workspace.updateBaseBranchOnCreate", false);
            CaptureBaseline();
            _loaded = true;
        });
    }

    [RelayCommand]
    public Task SaveAsync()
    {
        // Cleared before the guarded run so an earlier "Saved." doesn't linger; it is set again
        // only after all three writes finish.
        StatusMessage = null;
        return RunGuardedAsync(async () =>
        {
            using var scope = _scopeFactory.CreateScope();
            var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            await settings.SetBoolAsync("experimental.coauthors", ShowCoauthors);
            await settings.SetBoolAsync("experimental.isolatedFolderSessions", IsolatedFolderSessions);
            await settings.SetBoolAsync("workspace.updateBaseBranchOnCreate", UpdateBaseBranchOnCreate);
            CaptureBaseline();
            StatusMessage = "Saved.";
        });
    }

    [RelayCommand]
    private void Close() => RequestClose?.Invoke();

    private (bool coauthors, bool branch) CurrentValues() => (ShowCoauthors, UpdateBaseBranchOnCreate);

    private (bool coauthors, bool branch) _baseline = (false, false);

    private void CaptureBaseline()
    {
        _baseline = CurrentValues();
        _isolatedFolderSessionsBaseline = IsolatedFolderSessions;
        // HasUnsavedChanges is computed, so it must be re-announced when only the baseline
        // changes.
        OnPropertyChanged(nameof(HasUnsavedChanges));
    }

    /// <summary>
    /// Only toggles are held here, so there is never pending text to report or discard.
    /// </summary>
    public bool HasPendingTextChanges => false;
    public void DiscardTextChanges() { }

    private void AutoSave(SettingsSaveState state, string key, bool value, Action committed, Action revert)
    {
        // Without a coordinator, changes are not written here and stay unsaved until SaveAsync.
        if (!_loaded || _suppressAutosave) return;
        if (Commits is null) return;

        _ = Commits.CommitAsync(
            state,
            async () =>
            {
                using var scope = _scopeFactory.CreateScope();
                await scope.ServiceProvider.GetRequiredService<ISettingsService>().SetBoolAsync(key, value);
            },
            SettingsRefresh.Experimental,
            onCommitted: () =>
            {
                // Once the baseline holds the committed value, the revert re-applies that value.
                // If the property was toggled again while the write ran, it is set back to what
                // was committed, with autosave suppressed so that set isn't sent again.
                committed();
                _suppressAutosave = true;
                try { revert(); } finally { _suppressAutosave = false; }
                OnPropertyChanged(nameof(HasUnsavedChanges));
            },
            onFailed: () =>
            {
                // Restores the last loaded or committed value without starting another save.
                _suppressAutosave = true;
                try { revert(); } finally { _suppressAutosave = false; }
            });
    }

    partial void OnShowCoauthorsChanged(bool value)
    {
        // Only the coauthors half of the shared baseline tuple moves; the branch half is kept.
        AutoSave(CoauthorsState, "experimental.coauthors", value,
            committed: () => _baseline = (value, _baseline.branch),
            revert: () => ShowCoauthors = _baseline.coauthors);
    }

    partial void OnIsolatedFolderSessionsChanged(bool value)
    {
        AutoSave(IsolatedFolderSessionsState, "experimental.isolatedFolderSessions", value,
            committed: () => _isolatedFolderSessionsBaseline = value,
            revert: () => IsolatedFolderSessions = _isolatedFolderSessionsBaseline);
    }

    partial void OnUpdateBaseBranchOnCreateChanged(bool value)
    {
        AutoSave(UpdateBaseState, "workspace.updateBaseBranchOnCreate", value,
            committed: () => _baseline = (_baseline.coauthors, value),
            revert: () => UpdateBaseBranchOnCreate = _baseline.branch);
    }
}
