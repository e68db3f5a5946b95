using System.ComponentModel;
using Zensavex.Application.Services;
using Zensavex.Application.Services.FolderSessions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// View model for the Workspace settings page. The Cmd and PowerShell buttons save on their own;
/// folder retention and limits save through their drafts, which Esc or discard undoes; the Cleanup
/// switch saves on its own.
/// </summary>
public sealed partial class WorkspacePreferencesSettingsViewModel : ViewModelBase
{
    private bool _loaded;
    private bool _suppressAutosave;
    private readonly IServiceScopeFactory _scopeFactory;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    private bool isCmdShell;

    /// <summary>Shown when either folder limit box is empty.</summary>
    public const string FolderLimitsMissingText = "Enter both limits: a number of files and a size in MB.";

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))] private bool isPowerShellShell = true;
    [ObservableProperty] private string? statusMessage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    private bool leftoverCleanupEnabled = true;

    /// <summary>
    /// The defaults shown before loading are 14 days, 20,000 files and 1,024 MB; LoadAsync replaces
    /// them with the stored values.
    /// </summary>
    [ObservableProperty] private int? leftoverCleanupDays = 14;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsFileCountInvalid))] private int? folderSessionWarnFileCount = 20000;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsMegabytesInvalid))] private int? folderSessionWarnTotalMegabytes = 1024;

    /// <summary>The instant-save groups share the page's commit coordinator, set once the Settings window exists.</summary>
    public SettingsCommitCoordinator? Commits { get; set; }

    /// <summary>Save feedback shown under the terminal shell pair.</summary>
    public SettingsSaveState ShellState { get; } = new();

    /// <summary>Save feedback shown under the cleanup toggle.</summary>
    public SettingsSaveState CleanupState { get; } = new();

    /// <summary>The persisted shell and the toggle, as last loaded or saved, to compare against.</summary>
    private (string Shell, bool Cleanup) _baseline = ("powershell", true);

    public WorkspacePreferencesSettingsViewModel(
        IServiceScopeFactory scopeFactory,
        ExperimentalSettingsViewModel creation)
    {
        _scopeFactory = scopeFactory;
        Creation = creation;
        // The draft group reads and writes the bound property and persists through
        // PersistRetentionAsync; the coordinator is read lazily because Commits is assigned after
        // construction.
        Retention = new SettingsDraftGroup<int?>(
            () => LeftoverCleanupDays,
            days => LeftoverCleanupDays = days,
            PersistRetentionAsync)
        {
            Coordinator = () => Commits,
            Validate = ValidateDays
        };
        // Tracking ties the group's dirty state to edits of the bound box.
        Retention.Track(this, nameof(LeftoverCleanupDays));
        FolderLimits = new SettingsDraftGroup<(int? Files, int? Megabytes)>(
            () => (FolderSessionWarnFileCount, FolderSessionWarnTotalMegabytes),
            limits =>
            {
                (FolderSessionWarnFileCount, FolderSessionWarnTotalMegabytes) = limits;
            },
            PersistFolderLimitsAsync)
        {
            Coordinator = () => Commits,
            Validate = ValidateFolderLimits
        };
        // Both boxes belong to one draft, so editing either one marks the whole pair dirty and
        // they save together.
        FolderLimits.Track(this, nameof(FolderSessionWarnFileCount), nameof(FolderSessionWarnTotalMegabytes));
        // These handlers pass group dirty and baseline changes on to the page-level flags and
        // hints.
        Retention.PropertyChanged += OnGroupChanged;
        FolderLimits.PropertyChanged += OnGroupChanged;
    }

    public ExperimentalSettingsViewModel Creation { get; }

    /// <summary>The leftover folder retention draft.</summary>
    public SettingsDraftGroup<int?> Retention { get; }

    /// <summary>The folder limits draft: a file count and a size in MB.</summary>
    public SettingsDraftGroup<(int? Files, int? Megabytes)> FolderLimits { get; }

    /// <summary>Whether the leftover folder retention draft is saved, saving, or rejected.</summary>
    public SettingsSaveState RetentionState => Retention.State;

    /// <summary>Whether the folder limits draft is saved, saving, or rejected.</summary>
    public SettingsSaveState FolderLimitsState => FolderLimits.State;

    /// <summary>Opens another settings page; set by the Settings window.</summary>
    public Action<SettingsPane>? OpenPane { get; set; }

    /// <summary>True on Windows, where the cmd.exe option exists.</summary>
    public bool IsWindows => OperatingSystem.IsWindows();

    /// <summary>The smallest retention window you can save.</summary>
    public int MinLeftoverCleanupDays => 1;

    /// <summary>The largest retention window you can save.</summary>
    public int MaxLeftoverCleanupDays => 365;

    /// <summary>Smallest project file cap saved from Settings.</summary>
    public int MinFolderSessionWarnFileCount => 1;

    /// <summary>Largest project file cap saved from Settings.</summary>
    public int MaxFolderSessionWarnFileCount => 10000000;

    /// <summary>Smallest project total MB cap saved from Settings.</summary>
    public int MinFolderSessionWarnTotalMegabytes => 1;

    /// <summary>Largest project total MB cap saved from Settings.</summary>
    public int MaxFolderSessionWarnTotalMegabytes => 1048576;

    /// <summary>
    /// The hint shows the saved baseline, not the draft, so it names the value that still applies.
    /// </summary>
    public string RetentionHint =>
        $"Enter saves, Esc reverts. Until you save, Zensavex deletes leftover folders after {Retention.Baseline} days.";

    public string FolderLimitsHint =>
        $"Enter saves, Esc reverts. Until you save, Zensavex asks above {FolderLimits.Baseline.Files:N0} files or {FolderLimits.Baseline.Megabytes:N0} MB.";

    /// <summary>The file count box's border: true on invalid drafts; false on saved ones.</summary>
    public bool IsFileCountInvalid => FolderLimits.IsDirty
                                      && !InRange(FolderSessionWarnFileCount, MinFolderSessionWarnFileCount,
                                          MaxFolderSessionWarnFileCount);

    /// <summary>The size box's border: true on invalid drafts; false on saved ones.</summary>
    public bool IsMegabytesInvalid => FolderLimits.IsDirty
                                      && !InRange(FolderSessionWarnTotalMegabytes, MinFolderSessionWarnTotalMegabytes,
                                          MaxFolderSessionWarnTotalMegabytes);
    // Checking back against the baseline treats a toggled-and-returned shell as untouched.
    public bool HasUnsavedChanges =>
        CurrentShell() != _baseline.Shell
        || LeftoverCleanupEnabled != _baseline.Cleanup
        || Retention.IsDirty || FolderLimits.IsDirty;
    /// <summary>True while the retention or folder limits draft differs from its saved value.</summary>
    public bool HasPendingTextChanges => Retention.IsDirty || FolderLimits.IsDirty;

    /// <summary>Used only after the user chooses to abandon the page from Escape or Close.</summary>
    public void DiscardTextChanges()
    {
        // Each discard runs only when its group is dirty, so calling this on a clean page changes
        // nothing.
        DiscardRetention();
        DiscardFolderLimits();
    }

    [RelayCommand]
    public Task LoadAsync() => RunGuardedAsync(async () =>
    {
        // Clearing the flag stops the shell and cleanup setters below from saving straight back
        // the values being read.
        _loaded = false;
        using var scope = _scopeFactory.CreateScope();
        var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
        LeftoverCleanupEnabled = await settings.GetBoolAsync(
            "workspace.leftoverCleanupEnabled", true);
        Retention.Load(WorkspaceLeftoverRetention.ParseDays(
            await settings.GetAsync("workspace.leftoverCleanupDays")));
        FolderLimits.Load((FolderSessionLimits.ParseWarnFileCount(
                await settings.GetAsync("folderSessions.warnFileCount")),
            FolderSessionLimits.ParseWarnTotalMegabytes(
                await settings.GetAsync("folderSessions.warnTotalMegabytes"))));
        // A missing shell setting reads as PowerShell, and any stored value other than "cmd" also
        // selects PowerShell.
        var shell = await settings.GetAsync("terminal.defaultShell") ?? "powershell";
        IsCmdShell = shell == "cmd";
        IsPowerShellShell = !IsCmdShell;
        // The baseline is taken only after both shell flags are set, so it reflects the stored
        // shell and not a half-updated pair.
        _baseline = (CurrentShell(), LeftoverCleanupEnabled);
        OnPropertyChanged(nameof(HasUnsavedChanges));
        _loaded = true;
    });

    // Saves every field at once, the terminal shell pair included.
    [RelayCommand]
    public Task SaveAsync()
    {
        StatusMessage = null;
        return RunGuardedAsync(async () =>
        {
            var days = LeftoverCleanupDays;
            var limits = (FolderSessionWarnFileCount, FolderSessionWarnTotalMegabytes);
            // Retention is checked first, so when both are invalid only the retention message is
            // shown.
            var problem = ValidateDays(days) ?? ValidateFolderLimits(limits);
            if (problem is not null)
                throw new InvalidOperationException(problem);

            using var scope = _scopeFactory.CreateScope();
            var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            await settings.SetBoolAsync("workspace.leftoverCleanupEnabled", LeftoverCleanupEnabled);
            await settings.SetAsync("workspace.leftoverCleanupDays",
                WorkspaceLeftoverRetention.FormatDays(days!.Value));
            await settings.SetAsync("terminal.defaultShell", CurrentShell());
            await settings.SetManyAsync(FolderLimitsValues(limits.Item1!.Value, limits.Item2!.Value));
            // The baselines are reset only after every write succeeds; if a write throws, the
            // drafts stay dirty.
            _baseline = (CurrentShell(), LeftoverCleanupEnabled);
            // Reloading the drafts with the saved values clears their dirty state without firing
            // their own persist calls.
            Retention.Load(days);
            FolderLimits.Load(limits);
            OnPropertyChanged(nameof(HasUnsavedChanges));
            StatusMessage = "Saved.";
        });
    }

    [RelayCommand]
    public Task SaveRetentionAsync() => Retention.SaveCommand.ExecuteAsync(null);

    [RelayCommand]
    public void DiscardRetention() => Revert(Retention);

    [RelayCommand]
    public Task SaveFolderLimitsAsync() => FolderLimits.SaveCommand.ExecuteAsync(null);

    [RelayCommand]
    public void DiscardFolderLimits() => Revert(FolderLimits);

    [RelayCommand] private void OpenAgents() => OpenPane?.Invoke(SettingsPane.Agents);

    /// <summary>Reverting through the buttons keeps their enabled states honest under the keyboard.</summary>
    private static void Revert(SettingsDraftGroup group)
    {
        // Checking CanExecute first makes Esc a no-op on a clean draft, matching the disabled
        // revert button.
        if (group.RevertCommand.CanExecute(null)) group.RevertCommand.Execute(null);
    }

    private async Task PersistRetentionAsync(int? days)
    {
        using var scope = _scopeFactory.CreateScope();
        var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
        await settings.SetAsync("workspace.leftoverCleanupDays",
            WorkspaceLeftoverRetention.FormatDays(days ?? throw new InvalidOperationException(DaysRangeText())));
    }

    private async Task PersistFolderLimitsAsync((int? Files, int? Megabytes) limits)
    {
        // Both limits must be present, and a single empty box rejects the pair with the
        // missing-limits message.
        if (limits.Files is not { } warnFileCount || limits.Megabytes is not { } megabytes)
            throw new InvalidOperationException(FolderLimitsMissingText);

        using var scope = _scopeFactory.CreateScope();
        var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
        await settings.SetManyAsync(FolderLimitsValues(warnFileCount, megabytes));
    }

    /// <summary>Whether the retention draft saves; an empty box reads as the same rejection.</summary>
    private string? ValidateDays(int? days) => InRange(days, MinLeftoverCleanupDays, MaxLeftoverCleanupDays)
        ? null
        : DaysRangeText();

    /// <summary>The rejection naming both this range and the one still in effect.</summary>
    private string DaysRangeText() =>
        $"Delete after {MinLeftoverCleanupDays} to {MaxLeftoverCleanupDays} days. " +
        $"Still using {Retention.Baseline}.";

    private string? ValidateFolderLimits((int? Files, int? Megabytes) limits)
    {
        // Empty boxes are reported before range checks, so the message asks for both numbers
        // rather than naming a range.
        if (limits.Files is null || limits.Megabytes is null) return FolderLimitsMissingText;
        // The rejection names the baseline still in effect, for example "Still using 20,000 files
        // or 1,024 MB." with the defaults.
        var kept = $"Still using {FolderLimits.Baseline.Files:N0} files or {FolderLimits.Baseline.Megabytes:N0} MB.";
        if (!InRange(limits.Files, MinFolderSessionWarnFileCount, MaxFolderSessionWarnFileCount))
            return $"Files from {MinFolderSessionWarnFileCount:N0} to {MaxFolderSessionWarnFileCount:N0}. {kept}";
        if (!InRange(limits.Megabytes, MinFolderSessionWarnTotalMegabytes, MaxFolderSessionWarnTotalMegabytes))
            return $"Size from {MinFolderSessionWarnTotalMegabytes:N0} to {MaxFolderSessionWarnTotalMegabytes:N0} MB. {kept}";
        return null;
    }

    /// <summary>An empty box is never in range.</summary>
    private static bool InRange(int? value, int min, int max) => value is { } v && v >= min && v <= max;

    /// <summary>
    /// The shell is derived from the cmd flag alone, so if both flags were false it would still
    /// report PowerShell.
    /// </summary>
    private string CurrentShell() => IsCmdShell ? "cmd" : "powershell";

    /// <summary>The project limit settings written from a valid pair.</summary>
    private static Dictionary<string, string> FolderLimitsValues(int files, int megabytes) => new()
    {
        ["folderSessions.warnFileCount"] = FolderSessionLimits.FormatWarnFileCount(files),
        ["folderSessions.warnTotalMegabytes"] = FolderSessionLimits.FormatWarnTotalMegabytes(megabytes)
    };

    private void OnGroupChanged(object? sender, PropertyChangedEventArgs change)
    {
        // The invalid borders depend on IsDirty, so they are refreshed whenever dirtiness flips.
        if (change.PropertyName == nameof(SettingsDraftGroup.IsDirty))
        {
            // The cleanup switch is not part of this group, so re-announce the whole-page flag too.
            OnPropertyChanged(nameof(HasPendingTextChanges));
            OnPropertyChanged(nameof(HasUnsavedChanges));
            OnPropertyChanged(nameof(IsFileCountInvalid));
            OnPropertyChanged(nameof(IsMegabytesInvalid));
        }
        else if (change.PropertyName == nameof(SettingsDraftGroup<int?>.Baseline))
            OnPropertyChanged(sender == Retention ? nameof(RetentionHint) : nameof(FolderLimitsHint));
    }

    /// <summary>
    /// The shell selectors save on their own: a click on cmd or PowerShell commits and the
    /// saved marker confirms it, with no Save button and no discard step. Values set while
    /// loading stay silent.
    /// </summary>
    partial void OnIsPowerShellShellChanged(bool value)
    {
        // Only the button turning on saves; the partner turning off fires this with false and is
        // ignored, so each click writes once.
        if (value) AutoSaveShell("powershell");
    }

    partial void OnIsCmdShellChanged(bool value)
    {
        if (value) AutoSaveShell("cmd");
    }

    /// <summary>
    /// Commits the chosen shell. A store failure puts both buttons back to the stored shell, so
    /// the click can never claim a value that is not stored.
    /// </summary>
    private void AutoSaveShell(string shell)
    {
        AutoSave(ShellState, "terminal.defaultShell", shell, SettingsRefresh.None,
            () => _baseline = (shell, _baseline.Cleanup),
            () =>
            {
                // Both flags are rebuilt from the baseline so exactly one shell stays selected
                // after a revert.
                IsCmdShell = _baseline.Shell == "cmd";
                IsPowerShellShell = !IsCmdShell;
            });
    }

    /// <summary>
    /// The cleanup switch saves on its own with the same save-or-revert outcome: a store failure
    /// puts the switch back without announcing a success.
    /// </summary>
    partial void OnLeftoverCleanupEnabledChanged(bool value) =>
        AutoSave(CleanupState, "workspace.leftoverCleanupEnabled", value ? "true" : "false",
            SettingsRefresh.None, () => _baseline = (_baseline.Shell, value),
            () => LeftoverCleanupEnabled = _baseline.Cleanup);

    /// <summary>
    /// The shared instant-save commit: persistence seam, guarded undo, and the baseline the guard
    /// checks. <paramref name="revert"/> runs with the guards up, so it cannot re-enter.
    /// </summary>
    private void AutoSave(SettingsSaveState state, string key, string value, SettingsRefresh refresh,
        Action committed, Action revert)
    {
        // Instant saves fire only after LoadAsync has finished, while no revert is running, and
        // once the Settings window has supplied the coordinator; otherwise the change stays local
        // and unsaved.
        if (!_loaded || _suppressAutosave || Commits is null) return;
        Commits.CommitAsync(state,
            async () =>
            {
                using var scope = _scopeFactory.CreateScope();
                await scope.ServiceProvider.GetRequiredService<ISettingsService>().SetAsync(key, value);
            },
            refresh,
            onCommitted: () =>
            {
                // After a save the baseline takes the new value, and the revert then restores that
                // same value, so the controls end up matching what was stored.
                committed();
                _suppressAutosave = true;
                // The guard keeps this revert from starting another save when it sets the
                // property.
                try { revert(); }
                finally { _suppressAutosave = false; }
                // The baseline moves without any property change, so the whole-page flag has to be
                // re-announced by hand.
                OnPropertyChanged(nameof(HasUnsavedChanges));
            },
            onFailed: () =>
            {
                // Without the guard the reverted marker would save the old value again at once.
                _suppressAutosave = true;
                try { revert(); }
                finally { _suppressAutosave = false; }
            });
    }
}
