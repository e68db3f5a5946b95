/*
 * Backs the health reminder settings pane: two on/off switches that save as soon as they change,
 * and a work/break duration pair edited as a draft that is saved or reverted as one unit. A toggle
 * change goes through AutoSave to a shared commit coordinator, which writes one key and then
 * either adopts the new value into _baseline or puts the switch back. Durations hands reading,
 * restoring, validating and persisting the pair to a SettingsDraftGroup built in the constructor,
 * and this class turns that group's changes into notifications for its derived flags. LoadAsync
 * must finish before any toggle writes, and SaveAsync writes every field at once.
 */
using System.ComponentModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Zensavex.Application.Services;
using Zensavex.App.Services;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Settings for the wellbeing reminder: the on switch, the rhythm (how long you work, how long you step away),
/// and notifications. Reminders are off by default.
/// </summary>
public partial class HealthSettingsViewModel : ViewModelBase, IClosableViewModel
{
    /// <summary>
    /// Stays false until LoadAsync finishes, so values set while loading, and any toggle before
    /// then, do not autosave; if a read throws, it stays false.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Set while AutoSave puts a switch back, because assigning Enabled or NotifyOn runs the change
    /// hook again and would otherwise start a second write.
    /// </summary>
    private bool _suppressAutosave;
    private readonly IServiceScopeFactory _scopeFactory;

    /// <summary>
    /// Shared so a keystroke waits behind the toggles' committed writes. Without it a slow revert write
    /// could overtake a fresher one, and a discard racing a toggle could flip the wrong way.
    /// </summary>
    public SettingsCommitCoordinator? Commits { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    private bool enabled;

    [ObservableProperty]
    private string? statusMessage;

    public SettingsSaveState EnabledState { get; } = new();
    public SettingsSaveState NotifyState { get; } = new();

    /// <summary>
    /// Inclusive bounds used by InRange and quoted in the ValidateDurations messages: 240 work
    /// minutes passes, 241 fails.
    /// </summary>
    public int MinWorkMinutes => 1;
    public int MaxWorkMinutes => 240;
    public int MinBreakMinutes => 1;
    public int MaxBreakMinutes => 60;

    /// <summary>Closes the settings dialog.</summary>
    public Action? RequestClose { get; set; }

    /// <summary>
    /// The rhythm inside a draft group, so editing it holds focus like every other saved field and one
    /// Discard puts the diamond back however many keystrokes happened. Empty while a box mid-edit is not a
    /// rhythm yet, so it just does not write until there is one.
    /// </summary>
    public SettingsDraftGroup<(int? Work, int? Break)> Durations { get; }
    public SettingsSaveState DurationsState => Durations.State;

    /// <summary>Opens a category from the hub's sub-menu, already over the rail.</summary>
    public Action<SettingsPane>? OpenPane { get; set; }

    /// <summary>
    /// Last committed switch values, compared in HasUnsavedChanges; starts at the field defaults
    /// and is replaced on load, on save and on each committed toggle.
    /// </summary>
    private (bool Enabled, bool NotifyOn) _baseline = (false, true);

    [ObservableProperty]
    private int? workMinutes = 50;

    [ObservableProperty]
    private int? breakMinutes = 10;

    /// <summary>Notifications are on by default.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    private bool notifyOn = true;

    public HealthSettingsViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
        // The getter and setter lambdas let the group read and restore both numbers together, and
        // PersistDurationsAsync does its write.
        Durations = new SettingsDraftGroup<(int? Work, int? Break)>(
            () => (WorkMinutes, BreakMinutes),
            rhythm =>
            {
                WorkMinutes = rhythm.Work;
                BreakMinutes = rhythm.Break;
            },
            PersistDurationsAsync)
        {
            // A lambda, so Commits is read only when the group needs it, which lets Commits be
            // assigned after construction.
            Coordinator = () => Commits!,
            Validate = ValidateDurations!,
            Refresh = SettingsRefresh.Health,
        };
        Durations.Track(this, new[] { nameof(WorkMinutes), nameof(BreakMinutes) });
        // The group's IsDirty and Baseline changes are forwarded as notifications for the derived
        // properties in OnDurationsChanged.
        Durations.PropertyChanged += OnDurationsChanged;
    }

    public string DurationsHint =>
        $"Enter saves, Esc reverts. Until you save, Zensavex uses {Durations.Baseline.Work} and {Durations.Baseline.Break} minutes.";

    /// <summary>
    /// Flagged only while the draft is dirty, so unedited values never show as invalid; a cleared
    /// box (null) counts as out of range.
    /// </summary>
    public bool IsWorkInvalid => Durations.IsDirty && !InRange(WorkMinutes, MinWorkMinutes, MaxWorkMinutes);
    public bool IsBreakInvalid => Durations.IsDirty && !InRange(BreakMinutes, MinBreakMinutes, MaxBreakMinutes);

    public bool HasUnsavedChanges => Enabled != _baseline.Enabled || NotifyOn != _baseline.NotifyOn || Durations.IsDirty;

    /// <summary>The numbers are a draft until Enter.</summary>
    public bool HasPendingTextChanges => Durations.IsDirty;
    public void DiscardTextChanges() => DiscardDurations();

    [RelayCommand]
    public Task LoadAsync() => RunGuardedAsync(async () =>
    {
        // Cleared first so the assignments to Enabled and NotifyOn below are not taken as user
        // toggles and written back.
        _loaded = false;
        using var scope = _scopeFactory.CreateScope();
        var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
        Enabled = await settings.GetBoolAsync("health.enabled", false);
        Durations.Load((
            HealthDurations.ParseWork(await settings.GetAsync("health.workMinutes")),
            HealthDurations.ParseBreak(await settings.GetAsync("health.breakMinutes"))));
        NotifyOn = await settings.GetBoolAsync("health.notifyOn", true);
        // _baseline is a plain field with no notification, so HasUnsavedChanges is raised by hand
        // after it changes.
        _baseline = (Enabled, NotifyOn);
        OnPropertyChanged(nameof(HasUnsavedChanges));
        _loaded = true;
    });

    /// <summary>The whole panel at once, the overflow belt to the per-field saves.</summary>
    [RelayCommand]
    public Task SaveAsync()
    {
        // Cleared before the guarded run so an earlier "Saved." does not linger if this save
        // fails.
        StatusMessage = null;
        return RunGuardedAsync(async () =>
        {
            var rhythm = (WorkMinutes, BreakMinutes);
            // Checked before any write, so an invalid rhythm throws without storing anything; this
            // also makes the .Value reads below safe, since null fails the range check.
            var invalid = ValidateDurations(rhythm);
            if (invalid is not null)
            {
                throw new InvalidOperationException(invalid);
            }

            using var scope = _scopeFactory.CreateScope();
            var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            await settings.SetBoolAsync("health.enabled", Enabled);
            await settings.SetAsync("health.workMinutes", HealthDurations.Format(rhythm.WorkMinutes!.Value));
            await settings.SetAsync("health.breakMinutes", HealthDurations.Format(rhythm.BreakMinutes!.Value));
            await settings.SetBoolAsync("health.notifyOn", NotifyOn);
            _baseline = (Enabled, NotifyOn);
            // Loading the saved rhythm makes it the draft group's new baseline, so the numbers
            // stop counting as dirty.
            Durations.Load(rhythm);
            OnPropertyChanged(nameof(HasUnsavedChanges));
            StatusMessage = "Saved.";
        });
    }

    /// <summary>Enter on the numbers, saved and refreshed on its own so nothing else waits with it.</summary>
    [RelayCommand]
    public Task SaveDurationsAsync() => Durations.SaveCommand.ExecuteAsync(null);

    /// <summary>Esc puts both numbers back as one.</summary>
    [RelayCommand]
    public void DiscardDurations()
    {
        // Called through ICommand and only when CanExecute allows it, so Esc with nothing to
        // revert does nothing.
        ICommand revert = Durations.RevertCommand;
        if (revert.CanExecute(null))
        {
            revert.Execute(null);
        }
    }

    [RelayCommand]
    private void OpenNotifications() => OpenPane?.Invoke(SettingsPane.Notifications);

    [RelayCommand]
    private void Close() => RequestClose?.Invoke();

    private async Task PersistDurationsAsync((int? Work, int? Break) rhythm)
    {
        // ValidateDurations always returns a message for a null number, so the ! on it holds here;
        // both keys are then written in one SetManyAsync call.
        if (rhythm.Work is not { } work || rhythm.Break is not { } breakMinutes)
        {
            throw new InvalidOperationException(ValidateDurations(rhythm)!);
        }

        using var scope = _scopeFactory.CreateScope();
        await scope.ServiceProvider.GetRequiredService<ISettingsService>().SetManyAsync(
            new Dictionary<string, string>
            {
                ["health.workMinutes"]=HealthDurations.Format(work),
                ["health.breakMinutes"]=HealthDurations.Format(breakMinutes),
            });
    }

    private string? ValidateDurations((int? Work, int? Break) rhythm)
    {
        // Example: with baseline (50, 10) and a draft of (0, 10), the result is "Work for 1 to 240
        // minutes. Still using 50 and 10." Work is checked first, so when both numbers are bad
        // only the work message appears.
        var keep = $"Still using {Durations.Baseline.Work} and {Durations.Baseline.Break}.";
        if (!InRange(rhythm.Work, MinWorkMinutes, MaxWorkMinutes))
        {
            return $"Work for {MinWorkMinutes} to {MaxWorkMinutes} minutes. {keep}";
        }

        if (!InRange(rhythm.Break, MinBreakMinutes, MaxBreakMinutes))
        {
            return $"Rest for {MinBreakMinutes} to {MaxBreakMinutes} minutes. {keep}";
        }

        return null;
    }

    /// <summary>
    /// A null value is never in range.
    /// </summary>
    private static bool InRange(int? value, int min, int max) => value is { } v && v >= min && v <= max;

    private void OnDurationsChanged(object? _, PropertyChangedEventArgs change)
    {
        switch (change.PropertyName)
        {
            // The computed properties read Durations.IsDirty, so each one must be announced again
            // whenever it changes.
            case nameof(Durations.IsDirty):
                OnPropertyChanged(nameof(HasPendingTextChanges));
                OnPropertyChanged(nameof(HasUnsavedChanges));
                OnPropertyChanged(nameof(IsWorkInvalid));
                OnPropertyChanged(nameof(IsBreakInvalid));
                break;

            case nameof(Durations.Baseline):
                OnPropertyChanged(nameof(DurationsHint));
                break;
        }
    }

    partial void OnEnabledChanged(bool value) => AutoSave(EnabledState, "health.enabled", value,
        committed: () => _baseline.Enabled = value,
        revert: () => Enabled = _baseline.Enabled);

    partial void OnNotifyOnChanged(bool value) => AutoSave(NotifyState, "health.notifyOn", value,
        committed: () => _baseline.NotifyOn = value,
        revert: () => NotifyOn = _baseline.NotifyOn);

    private void AutoSave(SettingsSaveState state, string key, bool value, Action committed, Action revert)
    {
        // Skips the write before loading finishes, while a revert is being applied, and when no
        // coordinator has been set.
        if (!_loaded || _suppressAutosave || Commits is null)
        {
            return;
        }

        Commits.CommitAsync(
            state,
            async () =>
            {
                using var scope = _scopeFactory.CreateScope();
                await scope.ServiceProvider.GetRequiredService<ISettingsService>().SetBoolAsync(key, value);
            },
            SettingsRefresh.Health,
            onCommitted: () =>
            {
                // After the write, the baseline takes the written value and the switch is set to
                // that baseline with autosave off, so the property ends on the stored value
                // without starting another write.
                committed();
                _suppressAutosave = true;
                try { revert(); } finally { _suppressAutosave = false; }
                OnPropertyChanged(nameof(HasUnsavedChanges));
            },
            onFailed: () =>
            {
                // On failure the switch goes back to the last committed value, again without
                // autosaving that change.
                _suppressAutosave = true;
                try { revert(); } finally { _suppressAutosave = false; }
            });
    }
}
