/*
 * Backs a settings page with three notification switches that load from and persist to
 * ISettingsService under fixed keys, each read defaulting to on. After loading, each switch change
 * goes through its generated change hook, which hands a single-key write to the commit
 * coordinator. On commit the value is folded into the baseline snapshot; on revert the switch is
 * reset to the baseline. HasUnsavedChanges compares the live switches with that baseline, and two
 * flags keep loads and reverts from being written back.
 */
using Zensavex.Application.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The Notifications settings page: the
/// always-visible switches stay, disclosed over them is the real story. Every toggle
/// auto-persists through the <see cref="SettingsCommitCoordinator"/> (ADR-008): sound,
/// desktop and badge each have their own setting; the badge toggle also asks for a badge refresh.
/// </summary>
public partial class NotificationSettingsViewModel : ViewModelBase
{
    /// <summary>
    /// False while LoadAsync assigns the switches, so their change hooks return early instead of
    /// writing the just-read values back.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Set only around the reverting assignments in the coordinator callbacks, so restoring a
    /// switch does not start another write.
    /// </summary>
    private bool _suppressAutosave;

    /// <summary>Orders revert handlers (M-07): a node rejection vs a timeout racing the same toggle.</summary>
    public SettingsCommitCoordinator? Commits { get; set; }

    /// <summary>Per-card inline save state — Notifications persists through three writes.</summary>
    public SettingsSaveState SoundState { get; } = new();
    public SettingsSaveState DesktopState { get; } = new();
    public SettingsSaveState BadgeState { get; } = new();

    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Starts all-on, matching the field initialisers, so HasUnsavedChanges is false before the
    /// first load.
    /// </summary>
    private NotificationSnapshot _baseline = NotificationSnapshot.Default;

    public NotificationSettingsViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    /// <summary>
    /// Record equality compares all three bools, e.g. a baseline of (true, true, true) against a
    /// sound switch turned off gives true.
    /// </summary>
    public bool HasUnsavedChanges => _baseline != CurrentValues();

    [RelayCommand]
    public Task LoadAsync()
    {
        return RunGuardedAsync(async () =>
        {
            _loaded = false;
            using var scope = _scopeFactory.CreateScope();
            var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            InboxSoundOn = await settings.GetBoolAsync("notifications.inboxSoundOn", true);
            InboxDesktopOn = await settings.GetBoolAsync("notifications.inboxDesktopOn", true);
            InboxBadgeOn = await settings.GetBoolAsync("notifications.inboxBadgeOn", true);
            // The baseline is taken only after all three reads, so a loaded page reports no
            // unsaved changes.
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
            var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            await settings.SetBoolAsync("notifications.inboxSoundOn", InboxSoundOn);
            await settings.SetBoolAsync("notifications.inboxDesktopOn", InboxDesktopOn);
            await settings.SetBoolAsync("notifications.inboxBadgeOn", InboxBadgeOn);
            CaptureBaseline();
            _loaded = true;
        });
    }

    private NotificationSnapshot CurrentValues()
        => new(InboxSoundOn, InboxDesktopOn, InboxBadgeOn);

    private void CaptureBaseline()
    {
        _baseline = CurrentValues();
        OnPropertyChanged(nameof(HasUnsavedChanges));
    }

    /// <summary>
    /// Does nothing until a load or save has set _loaded, while suppressed, or when no coordinator
    /// is attached. Turning sound off writes false, then either folds Sound = false into the
    /// baseline or sets the switch back to the baseline's true.
    /// </summary>
    private void AutoSave(SettingsSaveState state, string key, bool value, Action committed,
        Action revert, SettingsRefresh refresh = SettingsRefresh.None)
    {
        if (!_loaded || _suppressAutosave || Commits == null) return;
        Commits.CommitAsync(state,
            async () =>
            {
                using var scope = _scopeFactory.CreateScope();
                await scope.ServiceProvider.GetRequiredService<ISettingsService>()
                    .SetBoolAsync(key, value);
            },
            refresh,
            onCommitted: () =>
            {
                committed();
                // The baseline was just updated, so this assignment normally sets the switch to
                // its committed value without persisting it again.
                _suppressAutosave = true;
                // The finally clears the flag even if the assignment throws, so later toggles
                // still save.
                try { revert(); } finally { _suppressAutosave = false; }
                OnPropertyChanged(nameof(HasUnsavedChanges));
            },
            onReverted: () =>
            {
                _suppressAutosave = true;
                try { revert(); } finally { _suppressAutosave = false; }
            });
    }

    partial void OnInboxSoundOnChanged(bool value)
        => AutoSave(SoundState, "notifications.inboxSoundOn", value,
            () => _baseline = _baseline with { Sound = value },
            () => InboxSoundOn = _baseline.Sound);

    partial void OnInboxDesktopOnChanged(bool value)
        => AutoSave(DesktopState, "notifications.inboxDesktopOn", value,
            () => _baseline = _baseline with { Desktop = value },
            () => InboxDesktopOn = _baseline.Desktop);

    /// <summary>
    /// Only the badge switch also requests a badge refresh from the coordinator.
    /// </summary>
    partial void OnInboxBadgeOnChanged(bool value)
        => AutoSave(BadgeState, "notifications.inboxBadgeOn", value,
            () => _baseline = _baseline with { Badge = value },
            () => InboxBadgeOn = _baseline.Badge,
            refresh: SettingsRefresh.Badge);

    /// <summary>
    /// NotifyPropertyChangedFor re-raises HasUnsavedChanges on every toggle, because the property
    /// is computed and has no change event of its own.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    private bool inboxSoundOn = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    private bool inboxDesktopOn = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    private bool inboxBadgeOn = true;

    private sealed record NotificationSnapshot(bool Sound, bool Desktop, bool Badge)
    {
        public static NotificationSnapshot Default { get; } = new(true, true, true);
    }
}
