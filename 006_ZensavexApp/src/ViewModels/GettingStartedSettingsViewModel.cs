/*
 * Manages one ShowTips toggle, stored inverted as the "onboarding.tipsOff" boolean setting, and a
 * reset that clears that flag and every onboarding hint key. LoadAsync reads the setting and
 * records a baseline, and HasUnsavedChanges compares ShowTips with that baseline. When a
 * SettingsCommitCoordinator is set, each change to ShowTips after a load is passed to it at once.
 * It gets a write plus two callbacks: one adopts the new value as baseline, the other puts
 * ShowTips back to the baseline. Without a coordinator, changes wait for SaveAsync.
 * _suppressAutosave stops the code's own writes to ShowTips from starting another commit.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Zensavex.Application.Services;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Controls whether the one-time hints, introduction and Home Getting Started card show.
/// </summary>
public partial class GettingStartedSettingsViewModel : ViewModelBase
{
    /// <summary>
    /// While false, changes to ShowTips are not committed, which includes the assignment made
    /// during LoadAsync itself.
    /// </summary>
    private bool _loaded;
    private bool _suppressAutosave;
    /// <summary>
    /// Starts true to match the showTips default, so a fresh instance reports no unsaved changes.
    /// </summary>
    private bool _baseline = true;
    private readonly IServiceScopeFactory _scopeFactory;

    public SettingsCommitCoordinator? Commits { get; set; }
    public bool HasUnsavedChanges => ShowTips != _baseline;
    public SettingsSaveState SaveState { get; } = new();

    /// <summary>
    /// Each toggle raises HasUnsavedChanges through NotifyPropertyChangedFor.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasUnsavedChanges))] private bool showTips = true;
    [ObservableProperty] private string? statusMessage;

    public GettingStartedSettingsViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    /// <summary>
    /// When no handler is set, the command finishes with nothing done.
    /// </summary>
    public Func<Task>? RequestGettingStartedAsync { get; set; }
    [RelayCommand]
    private Task OpenGettingStartedAsync() => RequestGettingStartedAsync?.Invoke() ?? Task.CompletedTask;

    [RelayCommand]
    public Task LoadAsync()
    {
        return RunGuardedAsync(async () =>
        {
            // If the read throws, the lines after it don't run and _loaded stays false, so
            // autosave stays off.
            _loaded = false;
            using var scope = _scopeFactory.CreateScope();
            var s = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            // A missing key reads as false, so ShowTips becomes true.
            var off = await s.GetBoolAsync("onboarding.tipsOff", false);
            ShowTips = !off;
            CaptureBaseline();
            _loaded = true;
        });
    }

    [RelayCommand]
    public Task SaveAsync()
    {
        return RunGuardedAsync(async () =>
        {
            using var scope = _scopeFactory.CreateScope();
            var s = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            // The stored flag is the inverse: ShowTips false writes tipsOff true.
            await s.SetBoolAsync("onboarding.tipsOff", !ShowTips);
            CaptureBaseline();
        });
    }

    [RelayCommand]
    public async Task ResetTipsAsync()
    {
        // Same reset either way; with a coordinator it goes through CommitAsync and its callback,
        // otherwise through RunGuardedAsync directly.
        if (Commits is not null)
        {
            await Commits.CommitAsync(SaveState, async () =>
            {
                using var scope = _scopeFactory.CreateScope();
                var s = scope.ServiceProvider.GetRequiredService<ISettingsService>();
                // ToDictionary needs the hint keys to be distinct. The indexer then sets tipsOff
                // without throwing even if it is already among them, and all keys are written in
                // one SetManyAsync call.
                var keys = SettingsKeys.OnboardingHintKeys.ToDictionary(k => k, _ => "false");
                keys["onboarding.tipsOff"] = "false";
                await s.SetManyAsync(keys);
            }, SettingsRefresh.Onboarding, () =>
            {
                // Without suppression, setting ShowTips to true here would start a second commit
                // of the value just written.
                _suppressAutosave = true;
                try
                {
                    ShowTips = true;
                    CaptureBaseline();
                    StatusMessage = "Tips will show again.";
                }
                finally { _suppressAutosave = false; }
            });
            return;
        }

        await RunGuardedAsync(async () =>
        {
            using var scope = _scopeFactory.CreateScope();
            var s = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            var keys = SettingsKeys.OnboardingHintKeys.ToDictionary(k => k, _ => "false");
            keys["onboarding.tipsOff"] = "false";
            await s.SetManyAsync(keys);
            // Runs only after SetManyAsync returned, so the UI changes only once the write has
            // completed.
            _suppressAutosave = true;
            try
            {
                ShowTips = true;
                CaptureBaseline();
                StatusMessage = "Tips will show again.";
            }
            finally { _suppressAutosave = false; }
        });
    }

    /// <summary>
    /// _baseline is not observable, so HasUnsavedChanges must be raised by hand.
    /// </summary>
    private void CaptureBaseline()
    {
        _baseline = ShowTips;
        OnPropertyChanged(nameof(HasUnsavedChanges));
    }

    /// <summary>
    /// This view has no text drafts, so it reports none and discarding does nothing.
    /// </summary>
    public bool HasPendingTextChanges => false;
    public void DiscardTextChanges() { }

    partial void OnShowTipsChanged(bool value)
    {
        if (!_loaded || _suppressAutosave || Commits is null) return;
        // The commit is started and not awaited. The lambdas capture value as it was when this
        // change happened.
        _ = Commits.CommitAsync(SaveState, async () =>
        {
            using var scope = _scopeFactory.CreateScope();
            var s = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            await s.SetBoolAsync("onboarding.tipsOff", !value);
        }, SettingsRefresh.Onboarding, () =>
        {
            // Records the value as baseline, then sets ShowTips under suppression so no new commit
            // starts.
            _baseline = value;
            _suppressAutosave = true;
            try { ShowTips = value; } finally { _suppressAutosave = false; }
            OnPropertyChanged(nameof(HasUnsavedChanges));
        }, () =>
        {
            // Restores ShowTips from the baseline. The generated setter raises HasUnsavedChanges
            // through NotifyPropertyChangedFor.
            _suppressAutosave = true;
            try { ShowTips = _baseline; } finally { _suppressAutosave = false; }
        });
    }
}
