using Zensavex.Application.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The Notifications settings pane: Zensavex's own inbox notification channels — play a sound,
/// show a desktop notification, show unread counts. Every toggle auto-saves through
/// <see cref="SettingsCommitCoordinator"/>; each one rides its own <see cref="SettingsSaveState"/>.
/// </summary>
public partial class NotificationSettingsViewModel : ViewModelBase
{
    public const string DockBadgeDescription = "In the Dock, while Zensavex is running.";
    public const string TaskbarBadgeDescription = "On the taskbar button, while Zensavex is running.";

    /// <summary>Sibling Health settings pane.</summary>
    [ObservableProperty] private HealthSettingsViewModel? _health;

    /// <summary>Shows the link to the Automation settings pane.</summary>
    [ObservableProperty] private bool _showAutomationLink;

    public Action<SettingsLinkTarget>? Navigate { get; set; }

    /// <summary>
    /// Windows uses the taskbar wording; every other platform uses the Dock wording.
    /// </summary>
    public static string BadgeDescriptionFor(bool windows) =>
        windows ? TaskbarBadgeDescription : DockBadgeDescription;

    private bool _loaded;
    private bool _suppressAutosave;
    private readonly IServiceScopeFactory _scopeFactory;

    /// <summary>Opens the break reminder settings pane.</summary>
    [RelayCommand]
    private void OpenBreakReminders() => Navigate?.Invoke(SettingsLinkTarget.BreakReminders);

    /// <summary>Opens the automation settings pane.</summary>
    [RelayCommand]
    private void OpenAutomation() => Navigate?.Invoke(SettingsLinkTarget.Automation);

    /// <summary>
    /// Identifies the Dock control (macOS/Linux) or the taskbar-button control (Windows) as the
    /// same badge preference in platform language.
    /// </summary>
    public string BadgeDescription { get; } = BadgeDescriptionFor(OperatingSystem.IsWindows());

    /// <summary>The toggles' shared auto-save coordinator.</summary>
    public SettingsCommitCoordinator? Commits { get; set; }

    /// <summary>Each toggle's own save feedback and retained error.</summary>
    public SettingsSaveState SoundState { get; } = new();

    /// <summary>Separate desktop feedback and retained error icon.</summary>
    public SettingsSaveState DesktopState { get; } = new();

    /// <summary>Separate badge feedback and retained error icon.</summary>
    public SettingsSaveState BadgeState { get; } = new();

    /// <summary>True while any switch differs from the last successfully saved snapshot.</summary>
    public bool HasUnsavedChanges => _baseline != CurrentValues();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    private bool _inboxSoundOn = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    private bool _inboxDesktopOn = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    private bool _inboxBadgeOn = true;

    private NotificationSnapshot _baseline = NotificationSnapshot.Default;

    public NotificationSettingsViewModel(IServiceScopeFactory scopeFactory) => _scopeFactory = scopeFactory;

    [RelayCommand]
    public Task LoadAsync() => RunGuardedAsync(async () =>
    {
        // Cleared first so that assigning the loaded values below does not trigger autosave for
        // each switch.
        _loaded = false;
        using var scope = _scopeFactory.CreateScope();
        var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
        InboxSoundOn = await settings.GetBoolAsync("notifications.inboxSoundOn", defaultValue: true);
        InboxDesktopOn = await settings.GetBoolAsync("notifications.inboxDesktopOn", defaultValue: true);
        InboxBadgeOn = await settings.GetBoolAsync("notifications.inboxBadgeOn", defaultValue: true);
        // The baseline is captured after all three values are read, so HasUnsavedChanges starts
        // false.
        CaptureBaseline();
        _loaded = true;
    });

    /// <summary>Manual fallback when every automatic switch save failed.</summary>
    [RelayCommand]
    public Task SaveAsync() => RunGuardedAsync(async () =>
    {
        using var scope = _scopeFactory.CreateScope();
        var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
        await settings.SetBoolAsync("notifications.inboxSoundOn", InboxSoundOn);
        await settings.SetBoolAsync("notifications.inboxDesktopOn", InboxDesktopOn);
        await settings.SetBoolAsync("notifications.inboxBadgeOn", InboxBadgeOn);
        // Writes all three keys in sequence; if one write throws, the baseline is not updated and
        // the remaining keys are not written.
        CaptureBaseline();
        // Also enables autosave when an earlier load never completed.
        _loaded = true;
    });

    private NotificationSnapshot CurrentValues() => new(InboxSoundOn, InboxDesktopOn, InboxBadgeOn);

    private void CaptureBaseline()
    {
        _baseline = CurrentValues();
        OnPropertyChanged(nameof(HasUnsavedChanges));
    }

    private void AutoSave(
        SettingsSaveState state,
        string key,
        bool value,
        Action committed,
        Action revert,
        SettingsRefresh refresh = SettingsRefresh.None)
    {
        // Saves are skipped until LoadAsync finishes, while a revert is being applied, and when no
        // coordinator is attached, so loading values or rolling one back never writes it again.
        if (!_loaded || _suppressAutosave || Commits is null) return;
        // The commit is fire-and-forget; the coordinator alone reports success or failure through
        // the toggle's own save state.
        _ = Commits.CommitAsync(
            state,
            async () =>
            {
                using var scope = _scopeFactory.CreateScope();
                await scope.ServiceProvider.GetRequiredService<ISettingsService>().SetBoolAsync(key, value);
            },
            refresh,
            () =>
            {
                // On success the baseline takes the saved value first, so the revert that follows
                // writes that same value back and changes nothing.
                committed();
                _suppressAutosave = true;
                try { revert(); }
                finally { _suppressAutosave = false; }
                // Raised explicitly because the baseline changed without any switch property
                // changing.
                OnPropertyChanged(nameof(HasUnsavedChanges));
            },
            () =>
            {
                // On failure the switch goes back to its last saved value, with autosave
                // suppressed so the rollback is not saved as a new change.
                _suppressAutosave = true;
                try { revert(); }
                finally { _suppressAutosave = false; }
            });
    }

    /// <summary>
    /// Each handler updates only its own field in the baseline, so a failure on one switch never
    /// rolls back another.
    /// </summary>
    partial void OnInboxSoundOnChanged(bool value) => AutoSave(SoundState,
        "notifications.inboxSoundOn", value,
        () => _baseline = _baseline with { Sound = value },
        () => InboxSoundOn = _baseline.Sound);

    partial void OnInboxDesktopOnChanged(bool value) => AutoSave(DesktopState,
        "notifications.inboxDesktopOn", value,
        () => _baseline = _baseline with { Desktop = value },
        () => InboxDesktopOn = _baseline.Desktop);

    /// <summary>
    /// Only the badge switch asks the coordinator for a badge refresh after committing.
    /// </summary>
    partial void OnInboxBadgeOnChanged(bool value) => AutoSave(BadgeState,
        "notifications.inboxBadgeOn", value,
        () => _baseline = _baseline with { Badge = value },
        () => InboxBadgeOn = _baseline.Badge,
        SettingsRefresh.Badge);

    private sealed record NotificationSnapshot(bool Sound, bool Desktop, bool Badge)
    {
        /// <summary>
        /// Matches the default used for each key when loading: all channels on.
        /// </summary>
        public static NotificationSnapshot Default { get; } = new(true, true, true);
    }
}
