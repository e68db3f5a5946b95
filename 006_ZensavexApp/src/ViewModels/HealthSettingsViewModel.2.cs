/*
 * Edits four break/health settings, loading them through a per-call settings service scope and
 * keeping a baseline of the last stored values for change tracking. The two toggles each write
 * their own key through the commit coordinator as soon as they change. They stay silent until
 * LoadAsync has finished and whenever a revert is being applied. The durations are written only on
 * an explicit save. SaveAsync writes all four keys directly, without the coordinator.
 */
using Zensavex.Application.Services;
using Zensavex.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;
/// <summary>Break/health settings: enable toggle, work length, break length,
/// and a notify toggle. Persists into the <c>health.*</c> settings
/// (<c>health.enabled</c>, <c>health.workMinutes</c>,
/// <c>health.breakMinutes</c>, <c>health.notifyOn</c>).
/// <para>
/// The two toggles (<c>Enabled</c>, <c>NotifyOn</c>) autosave on change
/// through the commit coordinator with their own save state, writing only
/// their own key. The two length fields share a separate save command that
/// writes only the two duration settings, and can be discarded back to the
/// last saved values.
/// </para>
/// </summary>
public partial class HealthSettingsViewModel : ViewModelBase, IClosableViewModel
{
    /// <summary>
    /// Stays false until a load completes, so values assigned during loading do not trigger toggle
    /// autosaves; if a load step throws, it is not set back to true.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Set only while RevertQuietly runs, so a toggle being reset from code does not start another
    /// autosave.
    /// </summary>
    private bool _suppressAutosave;
    /// <summary>
    /// Each load or save creates and disposes its own scope, so no settings service instance
    /// outlives one operation.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;

    /// <summary>
    /// The (clamped) values the last successful load/save recorded as
    /// "what's on disk" — see <see cref="HasUnsavedChanges"/>. A toggle's
    /// autosave only updates its own field here on its own success.
    /// </summary>
    private (bool Enabled, int WorkMinutes, int BreakMinutes, bool NotifyOn) _baseline
        = (false, 50, 10, true);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    private bool enabled;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    private int workMinutes = 50;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    private int breakMinutes = 10;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    private bool notifyOn = true;

    [ObservableProperty]
    private string? statusMessage;

    public HealthSettingsViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    /// <summary>
    /// These bounds are only exposed here; stored durations are clamped by HealthDurations, not by
    /// these properties.
    /// </summary>
    public int MinWorkMinutes => 1;
    public int MaxWorkMinutes => 240;
    public int MinBreakMinutes => 1;
    public int MaxBreakMinutes => 60;

    /// <summary>
    /// True when the current (clamped) values differ from what was last
    /// loaded or saved.
    /// </summary>
    public bool HasUnsavedChanges
    {
        get
        {
            // The baseline changes without raising any notification, so each method that updates
            // it raises HasUnsavedChanges itself.
            var saved = _baseline;
            var current = CurrentValues();
            return saved.Enabled != current.Enabled
                || saved.WorkMinutes != current.WorkMinutes
                || saved.BreakMinutes != current.BreakMinutes
                || saved.NotifyOn != current.NotifyOn;
        }
    }

    /// <summary>True when the duration fields differ from the saved durations.</summary>
    public bool HasPendingTextChanges =>
        HealthDurations.ClampWork(WorkMinutes) != _baseline.WorkMinutes
        || HealthDurations.ClampBreak(BreakMinutes) != _baseline.BreakMinutes;

    public Action? RequestClose { get; set; }

    /// <summary>Save-coordinator the host window wires in.</summary>
    public SettingsCommitCoordinator? Commits { get; set; }

    /// <summary>
    /// Each toggle and the duration pair get their own save state, so one in-flight or failed write
    /// does not show on the others.
    /// </summary>
    public SettingsSaveState EnabledState { get; } = new SettingsSaveState();
    public SettingsSaveState NotifyState { get; } = new SettingsSaveState();
    public SettingsSaveState DurationsState { get; } = new SettingsSaveState();

    [RelayCommand]
    public Task LoadAsync()
    {
        return RunGuardedAsync(async () =>
        {
            // Reset first so that, on a reload, setting Enabled and NotifyOn from storage does not
            // echo back as autosaves.
            _loaded = false;
            using var scope = _scopeFactory.CreateScope();
            var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            Enabled = await settings.GetBoolAsync("health.enabled", false);
            WorkMinutes = HealthDurations.ParseWork(await settings.GetAsync("health.workMinutes"));
            BreakMinutes = HealthDurations.ParseBreak(await settings.GetAsync("health.breakMinutes"));
            NotifyOn = await settings.GetBoolAsync("health.notifyOn", true);
            // Runs before _loaded is set, so the baseline matches the loaded values before any
            // edit can autosave.
            CaptureBaseline();
            _loaded = true;
        });
    }

    [RelayCommand]
    public Task SaveAsync()
    {
        StatusMessage = null;
        return RunGuardedAsync(async () =>
        {
            using var scope = _scopeFactory.CreateScope();
            var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            await settings.SetBoolAsync("health.enabled", Enabled);
            // The clamped value is stored, but the WorkMinutes field itself keeps whatever the
            // user typed.
            await settings.SetAsync("health.workMinutes", HealthDurations.Format(HealthDurations.ClampWork(WorkMinutes)));
            await settings.SetAsync("health.breakMinutes", HealthDurations.Format(HealthDurations.ClampBreak(BreakMinutes)));
            await settings.SetBoolAsync("health.notifyOn", NotifyOn);
            CaptureBaseline();
            StatusMessage = "Saved.";
        });
    }

    [RelayCommand]
    private void Close()
    {
        RequestClose?.Invoke();
    }

    [RelayCommand]
    public async Task SaveDurationsAsync()
    {
        // Captured before any await, so the baseline records exactly what was written even if the
        // fields change during the write.
        var work = HealthDurations.ClampWork(WorkMinutes);
        var rest = HealthDurations.ClampBreak(BreakMinutes);

        async Task Persist()
        {
            using var scope = _scopeFactory.CreateScope();
            var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            await settings.SetManyAsync(new Dictionary<string, string>
            {
                ["health.workMinutes"] = HealthDurations.Format(work),
                ["health.breakMinutes"] = HealthDurations.Format(rest),
            });
        }

        void Committed()
        {
            // Only the duration fields are updated, leaving the toggle baselines to their own
            // autosaves.
            _baseline.WorkMinutes = work;
            _baseline.BreakMinutes = rest;
            OnPropertyChanged(nameof(HasPendingTextChanges));
            OnPropertyChanged(nameof(HasUnsavedChanges));
        }

        if (Commits is not null)
        {
            await Commits.CommitAsync(DurationsState, Persist, SettingsRefresh.Health, Committed, null, null);
        }
        else
        {
            // Without a coordinator the write still runs, but DurationsState is not updated.
            await RunGuardedAsync(async () =>
            {
                await Persist();
                Committed();
            });
        }
    }

    [RelayCommand]
    public void DiscardDurations()
    {
        // The property setters raise HasPendingTextChanges through OnWorkMinutesChanged and
        // OnBreakMinutesChanged.
        WorkMinutes = _baseline.WorkMinutes;
        BreakMinutes = _baseline.BreakMinutes;
    }

    public void DiscardTextChanges()
    {
        DiscardDurations();
    }

    /// <summary>
    /// Durations are compared after clamping, so a typed value that clamps to the saved one counts
    /// as unchanged.
    /// </summary>
    private (bool Enabled, int WorkMinutes, int BreakMinutes, bool NotifyOn) CurrentValues() =>
        (Enabled, HealthDurations.ClampWork(WorkMinutes), HealthDurations.ClampBreak(BreakMinutes), NotifyOn);

    private void CaptureBaseline()
    {
        _baseline = CurrentValues();
        OnPropertyChanged(nameof(HasUnsavedChanges));
        OnPropertyChanged(nameof(HasPendingTextChanges));
    }

    private void AutoSave(SettingsSaveState state, string key, bool value, Action committed, Action revert)
    {
        // Without a coordinator a toggle change is never written here; only SaveAsync would store
        // it.
        if (!_loaded || _suppressAutosave || Commits is null)
            return;

        // Fire-and-forget: the change handler returns at once and the outcome arrives through the
        // callbacks.
        _ = Commits.CommitAsync(
            state,
            async () =>
            {
                using var scope = _scopeFactory.CreateScope();
                await scope.ServiceProvider.GetRequiredService<ISettingsService>().SetBoolAsync(key, value);
            },
            SettingsRefresh.Health,
            () =>
            {
                // After recording the written value as the baseline, the revert sets the property
                // to that same value, so a further flip made while this write was in flight is
                // undone without being saved.
                committed();
                RevertQuietly(revert);
                OnPropertyChanged(nameof(HasUnsavedChanges));
            },
            () => RevertQuietly(revert),
            null);
    }

    private void RevertQuietly(Action revert)
    {
        _suppressAutosave = true;
        // The finally block ensures autosave is re-enabled even if the revert throws.
        try
        {
            revert();
        }
        finally
        {
            _suppressAutosave = false;
        }
    }

    partial void OnEnabledChanged(bool value)
    {
        // The value is captured in the closures, so a later change to Enabled does not alter what
        // this save records.
        AutoSave(EnabledState, "health.enabled", value,
            () => _baseline.Enabled = value,
            () => Enabled = _baseline.Enabled);
    }

    partial void OnWorkMinutesChanged(int value)
    {
        // Duration edits are never autosaved; they only refresh the pending-change flag until
        // SaveDurationsAsync or DiscardDurations runs.
        OnPropertyChanged(nameof(HasPendingTextChanges));
    }

    partial void OnBreakMinutesChanged(int value)
    {
        OnPropertyChanged(nameof(HasPendingTextChanges));
    }

    partial void OnNotifyOnChanged(bool value)
    {
        AutoSave(NotifyState, "health.notifyOn", value,
            () => _baseline.NotifyOn = value,
            () => NotifyOn = _baseline.NotifyOn);
    }
}
