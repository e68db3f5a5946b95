/*
 * Holds the onboarding-tips toggle, stores it inverted under one tips-off key, and compares it
 * with a baseline to report unsaved changes. After a successful load, each toggle change is
 * written at once through the commit coordinator if one is set; its commit and rollback callbacks
 * update the property while autosave is suppressed. Without a coordinator, changes wait for
 * SaveAsync. ResetTipsAsync sets every onboarding hint flag to false and turns tips back on.
 */
using Zensavex.Application.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

public partial class GettingStartedSettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Holds the inverse of ShowTips: showing tips is stored as false and hiding them as true.
    /// </summary>
    private const string TipsOffKey = "onboarding.tipsOff";

    /// <summary>
    /// Stays false until LoadAsync completes, so setting ShowTips from storage does not start an
    /// autosave.
    /// </summary>
    private bool _loaded;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    private bool _showTips = true;
    [ObservableProperty]
    private string? _statusMessage;

    public SettingsCommitCoordinator? Commits { get; set; }
    public bool HasUnsavedChanges => ShowTips != _baseline;
    public SettingsSaveState SaveState { get; } = new();

    public GettingStartedSettingsViewModel(IServiceScopeFactory scopeFactory) => _scopeFactory = scopeFactory;

    [RelayCommand]
    public Task LoadAsync() => RunGuardedAsync(async () =>
    {
        // Cleared first so the assignment below is not written back. If a step throws before the
        // end, autosave stays off.
        _loaded = false;
        using var scope = _scopeFactory.CreateScope();
        var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
        var off = await settings.GetBoolAsync(TipsOffKey);
        ShowTips = !off;
        CaptureBaseline();
        _loaded = true;
    });

    [RelayCommand]
    public Task SaveAsync() => RunGuardedAsync(async () =>
    {
        using var scope = _scopeFactory.CreateScope();
        var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
        await settings.SetBoolAsync(TipsOffKey, !ShowTips);
        CaptureBaseline();
    });

    [RelayCommand]
    public async Task ResetTipsAsync()
    {
        if (Commits is null)
        {
            await RunGuardedAsync(async () =>
            {
                await WriteAsync();
                ApplyCommittedState();
            });
            return;
        }

        await Commits.CommitAsync(
            SaveState,
            WriteAsync,
            SettingsRefresh.Onboarding,
            ApplyCommittedState);

        async Task WriteAsync()
        {
            using var scope = _scopeFactory.CreateScope();
            var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            // Every onboarding hint key maps to false, and the indexer then adds or overwrites the
            // tips-off key, so that key is written even when the list lacks it.
            var values = SettingsKeys.OnboardingHintKeys.ToDictionary(key => key, _ => "false");
            values[TipsOffKey] = "false";
            await settings.SetManyAsync(values);
        }

        void ApplyCommittedState()
        {
            // Suppression stops the ShowTips assignment from starting another commit through
            // OnShowTipsChanged. The finally block clears it even if a step throws.
            _suppressAutosave = true;
            try
            {
                ShowTips = true;
                CaptureBaseline();
                StatusMessage = "Tips will show again.";
            }
            finally
            {
                _suppressAutosave = false;
            }
        }
    }

    private bool _baseline = true;
    private bool _suppressAutosave;
    private readonly IServiceScopeFactory _scopeFactory;

    private void CaptureBaseline()
    {
        _baseline = ShowTips;
        OnPropertyChanged(nameof(HasUnsavedChanges));
    }

    public bool HasPendingTextChanges => false;
    public void DiscardTextChanges()
    {
    }

    partial void OnShowTipsChanged(bool value)
    {
        // Returns during loading, inside commit or rollback callbacks, and when no coordinator is
        // set. In that last case the change stays unsaved until SaveAsync.
        if (!_loaded || _suppressAutosave || Commits is null)
            return;

        Commits.CommitAsync(
            SaveState,
            async () =>
            {
                using var scope = _scopeFactory.CreateScope();
                var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
                await settings.SetBoolAsync(TipsOffKey, !value);
            },
            SettingsRefresh.Onboarding,
            commit: () =>
            {
                // The committed value becomes the baseline before ShowTips is set again, so
                // HasUnsavedChanges reads false when it is raised below.
                _baseline = value;
                _suppressAutosave = true;
                try
                {
                    ShowTips = value;
                }
                finally
                {
                    _suppressAutosave = false;
                }

                OnPropertyChanged(nameof(HasUnsavedChanges));
            },
            rollback: () =>
            {
                _suppressAutosave = true;
                try
                {
                    // Puts back the last committed value under suppression, so reverting does not
                    // write again. For example, if a write of false is rolled back with a baseline
                    // of true, ShowTips returns to true.
                    ShowTips = _baseline;
                }
                finally
                {
                    _suppressAutosave = false;
                }
            });
    }
}
