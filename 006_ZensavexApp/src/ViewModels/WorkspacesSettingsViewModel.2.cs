/*
 * Settings page state for terminal agents, the startup shell, telemetry, leftover cleanup,
 * folder-session warning limits and a list of account profiles, all read from and written to
 * ISettingsService. LoadAsync fills the observable properties and then records a WorkspaceSnapshot
 * as _baseline. HasUnsavedChanges and HasPendingTextChanges compare the live values against that
 * snapshot. Checkbox and radio changes autosave through Commits one key at a time. Text fields
 * wait for their own Save and Discard commands, and SaveAsync writes everything at once. Every
 * successful write patches _baseline, and _loaded and _suppressAutosave keep property setters from
 * starting saves while loading or while a control is being reverted.
 */
using System.Collections.ObjectModel;
using Zensavex.App.Services;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.Application.Services.FolderSessions;
using Zensavex.Domain.ValueObjects;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Which agent harness to launch in a terminal session, plus whether a
/// terminal opens on startup and which shell runs there.
/// </summary>
public partial class WorkspacesSettingsViewModel : ViewModelBase, IClosableViewModel
{
    /// <summary>
    /// Shown when either folder limit box is empty. DiscardFolderLimits compares against this exact
    /// text, so it clears only this error and leaves any other FolderLimitsState error in place.
    /// </summary>
    public const string FolderLimitsMissingText = "Enter both limits: a number of files and a size in MB.";

    /// <summary>
    /// False until LoadAsync has captured the baseline. The setters LoadAsync calls raise the
    /// On...Changed handlers, and those handlers check this flag so that loading stored values
    /// doesn't save them straight back.
    /// </summary>
    private bool _loaded;

    // Sticky guard: set while reverting a control so the property changed that the
    // revert itself triggers doesn't re-enter autosave.
    private bool _suppressAutosave;

    /// <summary>
    /// Each operation creates its own scope and disposes it when done, so services are resolved per
    /// call and never held between calls.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;

    /// <summary>
    /// Stores only the scope factory. Nothing is loaded until LoadAsync runs.
    /// </summary>
    public WorkspacesSettingsViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    /// <summary>
    /// Optional. While it is null, AutoSave and AutoSaveHarness return without saving, and the
    /// explicit Save commands fall back to RunGuardedAsync.
    /// </summary>
    public SettingsCommitCoordinator? Commits { get; set; }

    /// <summary>
    /// Baseline snapshot every Save/Discard/autosave compares against.
    /// </summary>
    private WorkspaceSnapshot _baseline = WorkspaceSnapshot.Default;

    /// <summary>
    /// Set by SaveAsync and the profile commands. SaveAsync clears it before it starts.
    /// </summary>
    [ObservableProperty]
    private string? statusMessage;

    /// <summary>
    /// Startup shell choice. It has no Save button: its value is persisted
    /// immediately (see <see cref="AutoSaveShell"/>) just as the harness
    /// and telemetry toggles are.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    private bool isPowerShellShell = true;

    /// <summary>
    /// Counterpart of <see cref="IsPowerShellShell"/>, kept in its own backing field.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    private bool isCmdShell;

    // Harness picker editors. AgentCommand is for the Custom harness.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    private string agentCommand = "claude";

    /// <summary>
    /// Compared and stored trimmed everywhere, so leading or trailing spaces alone never count as a
    /// change.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    private string customHarnessName = string.Empty;

    /// <summary>
    /// Read at each access. It isn't part of the snapshot and never raises change notifications.
    /// </summary>
    public bool IsWindows => OperatingSystem.IsWindows();

    /// <summary>Title of the Custom card on the agent settings page.</summary>
    public string CustomAgentCardTitle => string.IsNullOrWhiteSpace(_baseline.CustomHarnessName)
        ? "Custom command"
        : _baseline.CustomHarnessName.Trim();

    /// <summary>
    /// The last probed set of present agent CLIs. Starts as <see cref="InstalledHarnesses.Unknown"/>
    /// until the page's background probe finishes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsClaudeMissing))]
    [NotifyPropertyChangedFor(nameof(IsCodexMissing))]
    [NotifyPropertyChangedFor(nameof(IsOpenCodeMissing))]
    private InstalledHarnesses installed = InstalledHarnesses.Unknown;

    /// <summary>
    /// Each of these three is re-raised through the NotifyPropertyChangedFor attributes on
    /// installed whenever LoadAsync assigns a new probe result.
    /// </summary>
    public bool IsClaudeMissing => Installed.IsMissing("claude");
    public bool IsCodexMissing => Installed.IsMissing("codex");
    public bool IsOpenCodeMissing => Installed.IsMissing("opencode");

    /// <summary>"Install with: &lt;first command&gt;" for the agent's install card,
    /// or empty when there is no recipe for this OS.</summary>
    public string ClaudeInstallHint => InstallHint("claude");
    public string CodexInstallHint => InstallHint("codex");
    public string OpenCodeInstallHint => InstallHint("opencode");

    /// <summary>
    /// Uses only the first recipe command. A null or empty list gives an empty string, so the card
    /// can hide its hint. These properties are computed on each read and never raise notifications.
    /// </summary>
    private static string InstallHint(string kind)
    {
        var commands = AgentInstallHints.CommandsFor(kind, OperatingSystem.IsWindows());
        return commands is { Count: > 0 } ? "Install with: " + commands[0].Text : string.Empty;
    }

    // Harness toggles. LoadAsync overwrites every control with what's actually
    // stored, so these initial values only matter before the first load.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    [NotifyPropertyChangedFor(nameof(EnabledAgentCount))]
    [NotifyPropertyChangedFor(nameof(CanToggleClaude))]
    [NotifyPropertyChangedFor(nameof(CanToggleCodex))]
    [NotifyPropertyChangedFor(nameof(CanToggleOpenCode))]
    [NotifyPropertyChangedFor(nameof(CanToggleCustom))]
    private bool claudeHarnessEnabled = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    [NotifyPropertyChangedFor(nameof(EnabledAgentCount))]
    [NotifyPropertyChangedFor(nameof(CanToggleClaude))]
    [NotifyPropertyChangedFor(nameof(CanToggleCodex))]
    [NotifyPropertyChangedFor(nameof(CanToggleOpenCode))]
    [NotifyPropertyChangedFor(nameof(CanToggleCustom))]
    private bool codexHarnessEnabled = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    [NotifyPropertyChangedFor(nameof(EnabledAgentCount))]
    [NotifyPropertyChangedFor(nameof(CanToggleClaude))]
    [NotifyPropertyChangedFor(nameof(CanToggleCodex))]
    [NotifyPropertyChangedFor(nameof(CanToggleOpenCode))]
    [NotifyPropertyChangedFor(nameof(CanToggleCustom))]
    private bool openCodeHarnessEnabled = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    [NotifyPropertyChangedFor(nameof(EnabledAgentCount))]
    [NotifyPropertyChangedFor(nameof(CanToggleClaude))]
    [NotifyPropertyChangedFor(nameof(CanToggleCodex))]
    [NotifyPropertyChangedFor(nameof(CanToggleOpenCode))]
    [NotifyPropertyChangedFor(nameof(CanToggleCustom))]
    private bool customHarnessEnabled;

    /// <summary>
    /// Autosaved through OnClaudeTelemetryEnabledChanged.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    private bool claudeTelemetryEnabled = true;

    /// <summary>
    /// Autosaved through OnLeftoverCleanupEnabledChanged.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    private bool leftoverCleanupEnabled = true;

    /// <summary>
    /// Text-style field. It is persisted only by SaveRetentionAsync or SaveAsync, and it is always
    /// clamped before being compared or stored.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    private int leftoverCleanupDays = 14;

    /// <summary>
    /// Nullable so that an empty input box reads as null. A null here blocks both
    /// SaveFolderLimitsAsync and SaveAsync with FolderLimitsMissingText.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    private int? folderSessionWarnFileCount = 20000;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    private int? folderSessionWarnTotalMegabytes = 1024;

    /// <summary>
    /// Ranges from 0 to 4. AutoSaveHarness and SaveAsync both refuse to persist a state where this
    /// is 0.
    /// </summary>
    public int EnabledAgentCount =>
        (ClaudeHarnessEnabled ? 1 : 0)
        + (CodexHarnessEnabled ? 1 : 0)
        + (OpenCodeHarnessEnabled ? 1 : 0)
        + (CustomHarnessEnabled ? 1 : 0);

    /// <summary>
    /// A harness can be switched on at any time, but it can be switched off only while another one
    /// is on. Example: with only Codex enabled the count is 1, so CanToggleCodex is false and the
    /// other three are true.
    /// </summary>
    public bool CanToggleClaude => !ClaudeHarnessEnabled || EnabledAgentCount > 1;
    public bool CanToggleCodex => !CodexHarnessEnabled || EnabledAgentCount > 1;
    public bool CanToggleOpenCode => !OpenCodeHarnessEnabled || EnabledAgentCount > 1;
    public bool CanToggleCustom => !CustomHarnessEnabled || EnabledAgentCount > 1;

    /// <summary>Autosave state for the default-shell radios.</summary>
    public SettingsSaveState ShellState { get; } = new();

    /// <summary>Autosave state for the agent harness toggles.</summary>
    public SettingsSaveState HarnessState { get; } = new();

    /// <summary>Autosave state for the Claude Code telemetry toggle.</summary>
    public SettingsSaveState TelemetryState { get; } = new();

    /// <summary>Autosave state for the things-left-behind auto-delete toggle.</summary>
    public SettingsSaveState CleanupState { get; } = new();

    /// <summary>Dirty state for the custom command-line card — one Save button for both fields.</summary>
    public SettingsSaveState AgentCommandState { get; } = new();

    /// <summary>Dirty state for the things-left-behind retention window.</summary>
    public SettingsSaveState RetentionState { get; } = new();

    /// <summary>Dirty state shared by all Claude profile card operations.</summary>
    public SettingsSaveState ProfileState { get; } = new();

    /// <summary>Dirty state for the folder-session warning thresholds.</summary>
    public SettingsSaveState FolderLimitsState { get; } = new();

    /// <summary>
    /// Every row added to this list gets a PropertyChanged handler that re-raises
    /// HasPendingTextChanges. Rows created in load, add and rename all need that wiring so that
    /// typing a new name marks text as pending.
    /// </summary>
    public ObservableCollection<ClaudeProfileRowViewModel> ClaudeProfiles { get; } = [];

    /// <summary>
    /// The attribute re-evaluates AddClaudeProfileCommand's CanExecute on every keystroke.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AddClaudeProfileCommand))]
    private string newClaudeProfileName = string.Empty;

    /// <summary>Supplied by the page so the Claude sign-in can open a sheet for the profile.</summary>
    public Func<ClaudeProfile, Task>? RequestClaudeLoginAsync { get; set; }

    /// <summary>Raised for sign-in when <see cref="RequestClaudeLoginAsync"/> is not set.</summary>
    public event EventHandler<ClaudeProfile>? ClaudeLoginRequested;

    /// <summary>
    /// A whitespace-only name keeps the add command disabled.
    /// </summary>
    private bool CanAddClaudeProfile => !string.IsNullOrWhiteSpace(NewClaudeProfileName);

    [RelayCommand]
    private Task LoadClaudeProfilesAsync() => RunGuardedAsync(async () =>
    {
        using var scope = _scopeFactory.CreateScope();
        var service = scope.ServiceProvider.GetService<IClaudeProfileService>();
        if (service is null) return;
        var profiles = await service.GetDisplayListAsync();
        ClaudeProfiles.Clear();
        foreach (var profile in profiles)
        {
            var row = new ClaudeProfileRowViewModel(profile);
            row.PropertyChanged += (_, _) => OnPropertyChanged(nameof(HasPendingTextChanges));
            ClaudeProfiles.Add(row);
        }
        OnPropertyChanged(nameof(HasPendingTextChanges));
    });

    [RelayCommand(CanExecute = nameof(CanAddClaudeProfile))]
    private Task AddClaudeProfileAsync()
    {
        // The trimmed name is captured before the operation starts, so the name created is the one
        // present at click time even if the box changes while the call is pending.
        var submitted = NewClaudeProfileName.Trim();
        return RunProfileOperationAsync(async () =>
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetService<IClaudeProfileService>();
            if (service is null) return;
            var created = await service.CreateAsync(submitted);
            // Clears the box only if it still holds the submitted name. Text typed during the
            // await is kept.
            if (NewClaudeProfileName.Trim() == submitted) NewClaudeProfileName = string.Empty;
            var row = new ClaudeProfileRowViewModel(created);
            row.PropertyChanged += (_, _) => OnPropertyChanged(nameof(HasPendingTextChanges));
            ClaudeProfiles.Add(row);

            // Claude's per-profile extras ride along with creation in one shot.
            var provisioner = scope.ServiceProvider.GetService<IClaudeProfileProvisioner>();
            // The provisioner is optional. Its failure is kept on the row as a warning and isn't
            // rethrown, so the operation still reaches the success message. Several warnings are
            // joined into one line with spaces.
            if (provisioner is not null)
            {
                row.IsBusy = true;
                try
                {
                    var result = await provisioner.ProvisionAsync(created);
                    row.Warning = result.Warnings.Count > 0
                        ? string.Join(" ", result.Warnings)
                        : null;
                }
                catch (Exception ex)
                {
                    // The exception message goes through GitUrlSecurity.RedactText before it is
                    // shown on the row.
                    row.Warning = "Profile saved; couldn't finish setup. "
                                  + GitUrlSecurity.RedactText(ex.Message);
                }
                finally { row.IsBusy = false; }
            }
            // Runs only when the create succeeded. A missing service returns earlier and leaves
            // StatusMessage unchanged.
            StatusMessage = $"Added {created.Name}. Sign it in to start using it.";
        });
    }

    /// <summary>Runs Claude's non-interactive auth probe and stores the safe account result.</summary>
    [RelayCommand]
    private Task TestClaudeProfileAsync(ClaudeProfileRowViewModel? row) =>
        RunProfileOperationAsync(async () =>
        {
            if (row is null) return;
            using var scope = _scopeFactory.CreateScope();
            var validator = scope.ServiceProvider.GetService<IClaudeProfileValidator>();
            if (validator is null) return;
            row.IsBusy = true;
            try
            {
                // Apply runs before the error check, so the row shows a failed result too. Nothing
                // is persisted when Error is set.
                var result = await validator.CheckAsync(row.Profile);
                row.Apply(result);
                if (result.Error is not null) return;

                var service = scope.ServiceProvider.GetService<IClaudeProfileService>();
                if (service is null) return;
                // The default profile's account is kept in settings; other profiles carry it themselves.
                if (row.IsDefault)
                {
                    await service.SetDefaultAccountAsync(result.Email, result.AccountLabel);
                    return;
                }

                // A non-default profile stores the account on itself. LastVerifiedAt is set to the
                // current UTC time only when signed in, and is cleared to null otherwise.
                await service.UpdateAsync(row.Profile with
                {
                    AccountEmail = result.Email,
                    AccountLabel = result.AccountLabel,
                    LastVerifiedAt = result.LoggedIn ? DateTime.UtcNow : null
                });
            }
            finally { row.IsBusy = false; }
        });

    /// <summary>
    /// Asks the page to open a sign-in for this profile.
    /// </summary>
    [RelayCommand]
    private async Task SignInClaudeProfileAsync(ClaudeProfileRowViewModel? row)
    {
        // Not routed through RunProfileOperationAsync, so it touches neither ProfileState nor any
        // refresh. The page delegate takes priority, and the event is raised only when no delegate
        // is set.
        if (row is null) return;
        if (RequestClaudeLoginAsync is not null)
        {
            await RequestClaudeLoginAsync(row.Profile);
        }
        else
        {
            ClaudeLoginRequested?.Invoke(this, row.Profile);
        }
    }

    [RelayCommand]
    private Task RenameClaudeProfileAsync(ClaudeProfileRowViewModel? row)
    {
        // Captured before the operation starts. A null row gives a null name, which the guard
        // inside then rejects.
        var submitted = row?.Name.Trim();
        return RunProfileOperationAsync(async () =>
        {
            if (row is null || string.IsNullOrWhiteSpace(submitted)) return;
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetService<IClaudeProfileService>();
            if (service is null) return;
            // The default profile's name lives in settings, so it takes a different service call
            // from ordinary profiles.
            if (row.IsDefault) await service.SetDefaultNameAsync(submitted);
            else await service.UpdateAsync(row.Profile with { Name = submitted });
            // Replace the row wholesale, keeping any text typed since the rename was submitted.
            var restored = new ClaudeProfileRowViewModel(row.Profile with { Name = submitted });
            if (row.Name.Trim() != submitted) restored.Name = row.Name;
            restored.PropertyChanged += (_, _) => OnPropertyChanged(nameof(HasPendingTextChanges));
            // If the row is no longer in the list, for example after a reload, the new row is
            // dropped and only the stored name changes.
            var index = ClaudeProfiles.IndexOf(row);
            if (index >= 0) ClaudeProfiles[index] = restored;
            OnPropertyChanged(nameof(HasPendingTextChanges));
            StatusMessage = "Renamed.";
        });
    }

    [RelayCommand]
    private Task RemoveClaudeProfileAsync(ClaudeProfileRowViewModel? row) =>
        RunProfileOperationAsync(async () =>
        {
            // Rows that aren't removable are ignored without any message.
            if (row is null || !row.IsRemovable) return;
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetService<IClaudeProfileService>();
            if (service is null) return;
            await service.RemoveAsync(row.Id);
            ClaudeProfiles.Remove(row);
            // Names the remaining default row in the message, or the literal "Default" when the
            // list has no default row.
            var fallback = ClaudeProfiles.FirstOrDefault(r => r.IsDefault)?.Profile.Name ?? "Default";
            StatusMessage = $"Removed {row.Profile.Name}. Its folder is left on disk; workspaces that used it fall back to {fallback}.";
        });

    [RelayCommand]
    public Task LoadAsync() => RunGuardedAsync(async () =>
    {
        // Reset first, so every setter below hits the !_loaded guard in the autosave handlers
        // instead of writing back.
        _loaded = false;
        using var scope = _scopeFactory.CreateScope();
        var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();

        // A missing key falls back to the built-in command. The custom harness name is trimmed so
        // it matches how it is compared later.
        AgentCommand = await settings.GetAsync("terminal.agentCommand") ?? "claude";
        CustomHarnessName = (await settings.GetAsync("terminal.customHarnessName"))?.Trim() ?? string.Empty;

        // All four toggles are set from one availability read before the baseline is taken.
        var enabled = await HarnessAvailability.LoadAsync(settings);
        ClaudeHarnessEnabled = enabled.Claude;
        CodexHarnessEnabled = enabled.Codex;
        OpenCodeHarnessEnabled = enabled.OpenCode;
        CustomHarnessEnabled = enabled.Custom;

        // Probe which agent CLIs are present for the missing-install cards, off the UI thread.
        var presence = scope.ServiceProvider.GetService<AgentCliPresence>();
        if (presence is not null)
        {
            // The probe runs on a worker thread, and Installed is assigned after the await. If
            // AgentCliPresence isn't registered, Installed keeps its previous value.
            Installed = await Task.Run(presence.Probe);
        }

        ClaudeTelemetryEnabled = await settings.GetBoolAsync("claudeCode.telemetryEnabled", true);

        LeftoverCleanupEnabled = await settings.GetBoolAsync("workspace.leftoverCleanupEnabled", true);
        // ParseDays receives the raw stored string, which may be null when the key was never
        // written.
        LeftoverCleanupDays = WorkspaceLeftoverRetention.ParseDays(
            await settings.GetAsync("workspace.leftoverCleanupDays"));

        FolderSessionWarnFileCount = FolderSessionLimits.ParseWarnFileCount(
            await settings.GetAsync("folderSessions.warnFileCount"));
        FolderSessionWarnTotalMegabytes = FolderSessionLimits.ParseWarnTotalMegabytes(
            await settings.GetAsync("folderSessions.warnTotalMegabytes"));

        var shell = await settings.GetAsync("terminal.defaultShell") ?? "powershell";
        // Any stored value other than "cmd" selects PowerShell. IsCmdShell is set first so that
        // IsPowerShellShell can be derived from it.
        IsCmdShell = shell == "cmd";
        IsPowerShellShell = !IsCmdShell;

        // Profiles load before the baseline is captured, and _loaded flips only after
        // CaptureBaseline. Reordering these would let setters autosave against a stale baseline.
        await LoadClaudeProfilesAsync();
        CaptureBaseline();
        _loaded = true;
    });

    [RelayCommand]
    public Task SaveAsync()
    {
        // Cleared outside the guarded run, so an old "Saved." never lingers next to a new failure.
        StatusMessage = null;
        return RunGuardedAsync(async () =>
        {
            // Both checks throw before the first write, so a refused save stores nothing and keeps
            // the old baseline.
            if (EnabledAgentCount == 0)
            {
                throw new InvalidOperationException("Keep at least one agent enabled.");
            }

            var (folderFiles, folderMegabytes) = CurrentFolderLimits();
            if (folderFiles is null || folderMegabytes is null)
            {
                throw new InvalidOperationException(FolderLimitsMissingText);
            }

            using var scope = _scopeFactory.CreateScope();
            var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();

            // An empty command is stored as "".
            await settings.SetManyAsync(new Dictionary<string, string>
            {
                ["terminal.agentCommand"] =
                    string.IsNullOrWhiteSpace(AgentCommand) ? string.Empty : AgentCommand.Trim(),
                ["terminal.customHarnessName"] = CustomHarnessName?.Trim() ?? string.Empty
            });
            // Each key is written with its own awaited call. CaptureBaseline runs only after every
            // write has returned.
            await settings.SetBoolAsync(SettingsKeys.TerminalHarnessEnabled("claude"), ClaudeHarnessEnabled);
            await settings.SetBoolAsync(SettingsKeys.TerminalHarnessEnabled("codex"), CodexHarnessEnabled);
            await settings.SetBoolAsync(SettingsKeys.TerminalHarnessEnabled("opencode"), OpenCodeHarnessEnabled);
            await settings.SetBoolAsync(SettingsKeys.TerminalHarnessEnabled("custom"), CustomHarnessEnabled);

            await settings.SetBoolAsync("claudeCode.telemetryEnabled", ClaudeTelemetryEnabled);

            await settings.SetBoolAsync("workspace.leftoverCleanupEnabled", LeftoverCleanupEnabled);
            // The retention value is clamped before formatting, matching what CurrentValues
            // compares.
            await settings.SetAsync("workspace.leftoverCleanupDays",
                WorkspaceLeftoverRetention.FormatDays(
                    WorkspaceLeftoverRetention.ClampDays(LeftoverCleanupDays)));

            await settings.SetAsync("terminal.defaultShell",
                IsCmdShell ? "cmd" : "powershell");

            await settings.SetManyAsync(FolderLimitsValues(folderFiles.Value, folderMegabytes.Value));

            CaptureBaseline();
            StatusMessage = "Saved.";
        });
    }

    [RelayCommand]
    private void Close() => RequestClose?.Invoke();

    /// <summary>
    /// Values are normalised the same way they are saved: name trimmed, shell reduced to a string,
    /// days and folder limits clamped. AgentCommand is compared as typed, without trimming.
    /// </summary>
    private WorkspaceSnapshot CurrentValues() => new(
        AgentCommand,
        CustomHarnessName?.Trim() ?? string.Empty,
        ClaudeHarnessEnabled,
        CodexHarnessEnabled,
        OpenCodeHarnessEnabled,
        CustomHarnessEnabled,
        IsCmdShell ? "cmd" : "powershell",
        ClaudeTelemetryEnabled,
        LeftoverCleanupEnabled,
        WorkspaceLeftoverRetention.ClampDays(LeftoverCleanupDays),
        CurrentFolderLimits().Files,
        CurrentFolderLimits().Megabytes);

    /// <summary>
    /// A null box stays null and any number is clamped, so a tuple with a null member means the
    /// limit is missing, not invalid.
    /// </summary>
    private (int? Files, int? Megabytes) CurrentFolderLimits() =>
        (FolderSessionWarnFileCount is { } files ? FolderSessionLimits.ClampWarnFileCount(files) : null,
         FolderSessionWarnTotalMegabytes is { } megabytes
             ? FolderSessionLimits.ClampWarnTotalMegabytes(megabytes)
             : null);

    /// <summary>
    /// Shared by SaveAsync and SaveFolderLimitsAsync so that both write the same two keys in the
    /// same format.
    /// </summary>
    private static Dictionary<string, string> FolderLimitsValues(int files, int megabytes) => new()
    {
        ["folderSessions.warnFileCount"] = FolderSessionLimits.FormatWarnFileCount(files),
        ["folderSessions.warnTotalMegabytes"] = FolderSessionLimits.FormatWarnTotalMegabytes(megabytes)
    };

    /// <summary>
    /// Raises HasUnsavedChanges and CustomAgentCardTitle because both read _baseline.
    /// HasPendingTextChanges isn't raised here.
    /// </summary>
    private void CaptureBaseline()
    {
        _baseline = CurrentValues();
        OnPropertyChanged(nameof(HasUnsavedChanges));
        OnPropertyChanged(nameof(CustomAgentCardTitle));
    }

    /// <summary>
    /// Record value equality compares all twelve snapshot members, so any differing member makes
    /// this true.
    /// </summary>
    public bool HasUnsavedChanges => _baseline != CurrentValues();

    /// <summary>
    /// Text the user typed but hasn't yet applied: the custom command-line fields,
    /// the retention window, the folder-session limits, the new-profile name, and
    /// profile renames. These persist only on their own Save.
    /// </summary>
    public bool HasPendingTextChanges =>
        AgentCommand != _baseline.AgentCommand
        || (CustomHarnessName?.Trim() ?? string.Empty) != _baseline.CustomHarnessName
        || WorkspaceLeftoverRetention.ClampDays(LeftoverCleanupDays) != _baseline.LeftoverCleanupDays
        || CurrentFolderLimits() is var folders
           && (folders.Files != _baseline.FolderWarnFiles
               || folders.Megabytes != _baseline.FolderWarnMegabytes)
        || !string.IsNullOrWhiteSpace(NewClaudeProfileName)
        || ClaudeProfiles.Any(row => row.Name != row.Profile.Name);

    /// <summary>
    /// Resets every pending text field to its saved value.
    /// </summary>
    public void DiscardTextChanges()
    {
        // Each discard setter already raises HasPendingTextChanges through its change handler. The
        // final raise also covers the profile-name resets.
        DiscardAgentCommand();
        DiscardRetention();
        DiscardFolderLimits();
        NewClaudeProfileName = string.Empty;
        // Touch only the editable name.
        foreach (var row in ClaudeProfiles)
        {
            // Resets only the editable text to the stored profile name. The row's Profile is left
            // as it is.
            row.Name = row.Profile.Name;
        }
        OnPropertyChanged(nameof(HasPendingTextChanges));
    }

    public Action? RequestClose { get; set; }

    /// <summary>
    /// These handlers keep HasPendingTextChanges current, since it isn't listed in the
    /// NotifyPropertyChangedFor attributes of these fields.
    /// </summary>
    partial void OnAgentCommandChanged(string value) => OnPropertyChanged(nameof(HasPendingTextChanges));

    partial void OnCustomHarnessNameChanged(string value) => OnPropertyChanged(nameof(HasPendingTextChanges));

    partial void OnLeftoverCleanupDaysChanged(int value) => OnPropertyChanged(nameof(HasPendingTextChanges));

    partial void OnFolderSessionWarnFileCountChanged(int? value) => OnPropertyChanged(nameof(HasPendingTextChanges));

    partial void OnFolderSessionWarnTotalMegabytesChanged(int? value) => OnPropertyChanged(nameof(HasPendingTextChanges));

    partial void OnNewClaudeProfileNameChanged(string value) => OnPropertyChanged(nameof(HasPendingTextChanges));

    // --- Harness / shell / telemetry: autosave-only, one checkbox each -----

    /// <summary>Checking a shell persists it the moment it changes, exactly as the harness
    /// and telemetry toggles are.</summary>
    partial void OnIsPowerShellShellChanged(bool value)
    {
        // Only the radio that turns on saves. The false change on the other radio is ignored, so
        // one switch causes one write.
        if (value) AutoSaveShell("powershell");
    }

    /// <summary>See <see cref="OnIsPowerShellShellChanged"/>.</summary>
    partial void OnIsCmdShellChanged(bool value)
    {
        if (value) AutoSaveShell("cmd");
    }

    /// <summary>
    /// Uses no refresh. After a failure, revert sets both radios from the baseline shell, keeping
    /// them mutually exclusive.
    /// </summary>
    private void AutoSaveShell(string shell) => AutoSave(ShellState, "terminal.defaultShell", shell,
        SettingsRefresh.None,
        committed: () => _baseline = _baseline with { Shell = shell },
        revert: () =>
        {
            IsCmdShell = _baseline.Shell == "cmd";
            IsPowerShellShell = !IsCmdShell;
        });

    /// <summary>The agent-harness toggles autosave on change. Turning the last enabled
    /// agent off is refused.</summary>
    partial void OnClaudeHarnessEnabledChanged(bool value) =>
        AutoSaveHarness("claude", value, () => _baseline = _baseline with { Claude = value }, () => ClaudeHarnessEnabled = _baseline.Claude);
    /// <summary>
    /// All four harness handlers differ only in the settings kind and in the baseline member they
    /// patch or restore.
    /// </summary>
    partial void OnCodexHarnessEnabledChanged(bool value) =>
        AutoSaveHarness("codex", value, () => _baseline = _baseline with { Codex = value }, () => CodexHarnessEnabled = _baseline.Codex);
    partial void OnOpenCodeHarnessEnabledChanged(bool value) =>
        AutoSaveHarness("opencode", value, () => _baseline = _baseline with { OpenCode = value }, () => OpenCodeHarnessEnabled = _baseline.OpenCode);
    partial void OnCustomHarnessEnabledChanged(bool value) =>
        AutoSaveHarness("custom", value, () => _baseline = _baseline with { Custom = value }, () => CustomHarnessEnabled = _baseline.Custom);

    private void AutoSaveHarness(string kind, bool value, Action committed, Action revert)
    {
        // The same three gates as AutoSave, repeated here because the zero-agent refusal below
        // must not run during load or while reverting.
        if (!_loaded || _suppressAutosave || Commits is null) return;

        // Refuse to leave no agent enabled, before any save.
        if (EnabledAgentCount == 0)
        {
            HarnessState.ErrorMessage = "Keep at least one agent enabled.";
            _suppressAutosave = true;
            try { revert(); }
            finally { _suppressAutosave = false; }
            return;
        }

        // The validate check runs inside the commit against _baseline, the last committed state.
        // It passes when the toggle is being turned on, or when some other harness is on in the
        // baseline. Example: with the baseline holding both Claude and Codex on, turning Codex off
        // passes because _baseline.Claude is true.
        AutoSave(HarnessState, SettingsKeys.TerminalHarnessEnabled(kind), value ? "true" : "false",
            SettingsRefresh.AgentOptions, committed, revert,
            validate: () => value
                          || (kind != "claude" && _baseline.Claude)
                          || (kind != "codex" && _baseline.Codex)
                          || (kind != "opencode" && _baseline.OpenCode)
                          || (kind != "custom" && _baseline.Custom));
    }

    /// <summary>
    /// Persists a settings change the instant its control changes, instead of
    /// waiting for Save.
    ///
    /// <paramref name="committed"/> records the new value into _baseline,
    /// <paramref name="revert"/> puts the control back to the baseline value,
    /// which after a failed save is the previous one.
    /// </summary>
    private void AutoSave(SettingsSaveState state, string key, string value,
        SettingsRefresh refresh, Action committed, Action revert, Func<bool>? validate = null)
    {
        // The commit task isn't awaited. The change handler returns at once, and the result
        // arrives later through onCommitted or onError.
        if (!_loaded || _suppressAutosave || Commits is null) return;

        Commits.CommitAsync(state, async () =>
        {
            using var scope = _scopeFactory.CreateScope();
            // The check runs inside the committed work, so a refusal travels the same error path
            // as a failed write, and onError puts the control back.
            if (validate is not null && !validate())
            {
                throw new InvalidOperationException("Keep at least one agent enabled.");
            }

            await scope.ServiceProvider.GetRequiredService<ISettingsService>()
                .SetAsync(key, value);
        }, refresh, onCommitted: () =>
        {
            // Revert runs after committed has patched the baseline, so it sets the control to the
            // value just saved. Suppression keeps that set from starting another autosave.
            committed();
            _suppressAutosave = true;
            try { revert(); }
            finally { _suppressAutosave = false; }
            OnPropertyChanged(nameof(HasUnsavedChanges));
        }, onError: () =>
        {
            // On failure the baseline still holds the previous value, so revert restores the
            // control to it.
            _suppressAutosave = true;
            try { revert(); }
            finally { _suppressAutosave = false; }
        });
    }

    // --- Claude telemetry ---------------------------------------------------

    /// <summary>
    /// Autosaved Claude Code telemetry toggle.
    /// </summary>
    partial void OnClaudeTelemetryEnabledChanged(bool value) =>
        AutoSave(TelemetryState, "claudeCode.telemetryEnabled", value ? "true" : "false",
            SettingsRefresh.ClaudeTelemetry,
            committed: () => _baseline = _baseline with { ClaudeTelemetry = value },
            revert: () => ClaudeTelemetryEnabled = _baseline.ClaudeTelemetry);

    // --- Things left behind cleanup -----------------------------------------

    /// <summary>
    /// Autosaved like Claude telemetry; persists
    /// <c>workspace.leftoverCleanupEnabled</c> with no refresh of other views.
    /// </summary>
    partial void OnLeftoverCleanupEnabledChanged(bool value) =>
        AutoSave(CleanupState, "workspace.leftoverCleanupEnabled", value ? "true" : "false",
            SettingsRefresh.None,
            committed: () => _baseline = _baseline with { LeftoverCleanup = value },
            revert: () => LeftoverCleanupEnabled = _baseline.LeftoverCleanup);

    /// <summary>
    /// Exposed as bounds for binding. The clamping in this class calls WorkspaceLeftoverRetention
    /// and FolderSessionLimits instead of reading these properties.
    /// </summary>
    public int MinLeftoverCleanupDays => 1;
    public int MaxLeftoverCleanupDays => 365;

    public int MinFolderSessionWarnFileCount => 1;
    public int MaxFolderSessionWarnFileCount => 10000000;

    public int MinFolderSessionWarnTotalMegabytes => 1;
    public int MaxFolderSessionWarnTotalMegabytes => 1048576;

    // --- Agent command settings: one card, one Save -------------------------

    /// <summary>Saves the custom command and its name. Goes through the commit
    /// coordinator when one is set, otherwise runs guarded directly.</summary>
    [RelayCommand]
    public async Task SaveAgentCommandAsync()
    {
        // The trimmed values are what gets stored. The raw drafts are kept so Committed can tell
        // whether the user kept typing during the save.
        var submitted = AgentCommand?.Trim() ?? string.Empty;
        var submittedName = CustomHarnessName?.Trim() ?? string.Empty;
        var draft = AgentCommand;
        var nameDraft = CustomHarnessName;
        var customAfter = CustomHarnessEnabled;

        // If no agent is left enabled after saving, Custom is switched on so there is
        // always something to launch.
        async Task PersistAsync()
        {
            using var scope = _scopeFactory.CreateScope();
            var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            await settings.SetManyAsync(new Dictionary<string, string>
            {
                ["terminal.agentCommand"] = submitted,
                ["terminal.customHarnessName"] = submittedName
            });
            var enabled = await HarnessAvailability.LoadAsync(settings);
            // If reloading availability after the write finds no harness enabled, the custom one
            // is switched on so at least one stays enabled. customAfter then carries the final
            // state into Committed.
            if (!enabled.Any)
            {
                await settings.SetBoolAsync(SettingsKeys.TerminalHarnessEnabled("custom"), true);
                enabled = enabled with { Custom = true };
            }
            customAfter = enabled.Custom;
        }

        // Runs only after a successful persist. With Commits it is passed as onCommitted, and
        // otherwise it follows PersistAsync inside the same guarded block.
        void Committed()
        {
            _baseline = _baseline with
            {
                AgentCommand = submitted,
                CustomHarnessName = submittedName,
                Custom = customAfter
            };
            // The baseline already holds the new value, so sync the toggle without autosaving it.
            _suppressAutosave = true;
            try { CustomHarnessEnabled = customAfter; }
            finally { _suppressAutosave = false; }
            // Replaces a field with its trimmed form only if the field is unchanged. Example: "
            // mycmd " saves as "mycmd" and the box becomes "mycmd". If the user had typed "
            // mycmd2" meanwhile, that text stays and shows as pending.
            if (AgentCommand == draft) AgentCommand = submitted;
            if (CustomHarnessName == nameDraft) CustomHarnessName = submittedName;
            OnPropertyChanged(nameof(HasPendingTextChanges));
            OnPropertyChanged(nameof(HasUnsavedChanges));
            OnPropertyChanged(nameof(CustomAgentCardTitle));
        }

        if (Commits is not null)
        {
            await Commits.CommitAsync(AgentCommandState, PersistAsync, SettingsRefresh.AgentOptions, onCommitted: Committed);
        }
        else
        {
            await RunGuardedAsync(async () =>
            {
                await PersistAsync();
                Committed();
            });
        }
    }

    [RelayCommand]
    public void DiscardAgentCommand()
    {
        // Restores both fields from the baseline. Their change handlers raise
        // HasPendingTextChanges.
        AgentCommand = _baseline.AgentCommand;
        CustomHarnessName = _baseline.CustomHarnessName;
    }

    /// <summary>
    /// The retention Save button: writes just the retention window, like the
    /// command card above.
    /// </summary>
    [RelayCommand]
    public async Task SaveRetentionAsync()
    {
        // Clamped once, before either path, so the stored value and the new baseline value are
        // identical. The field itself isn't rewritten, and HasPendingTextChanges compares clamped
        // values, so it still reads as saved.
        var submitted = WorkspaceLeftoverRetention.ClampDays(LeftoverCleanupDays);
        if (Commits is not null)
        {
            await Commits.CommitAsync(RetentionState, async () =>
            {
                using var scope = _scopeFactory.CreateScope();
                await scope.ServiceProvider.GetRequiredService<ISettingsService>()
                    .SetAsync("workspace.leftoverCleanupDays",
                        WorkspaceLeftoverRetention.FormatDays(submitted));
            }, SettingsRefresh.None, onCommitted: () =>
            {
                _baseline = _baseline with { LeftoverCleanupDays = submitted };
                OnPropertyChanged(nameof(HasPendingTextChanges));
                OnPropertyChanged(nameof(HasUnsavedChanges));
            });
        }
        else
        {
            await RunGuardedAsync(async () =>
            {
                using var scope = _scopeFactory.CreateScope();
                await scope.ServiceProvider.GetRequiredService<ISettingsService>()
                    .SetAsync("workspace.leftoverCleanupDays",
                        WorkspaceLeftoverRetention.FormatDays(submitted));
                _baseline = _baseline with { LeftoverCleanupDays = submitted };
                OnPropertyChanged(nameof(HasPendingTextChanges));
                OnPropertyChanged(nameof(HasUnsavedChanges));
            });
        }
    }

    /// <summary>
    /// Restores the last committed day count. OnLeftoverCleanupDaysChanged updates the pending
    /// flag.
    /// </summary>
    [RelayCommand]
    public void DiscardRetention() => LeftoverCleanupDays = _baseline.LeftoverCleanupDays;

    [RelayCommand]
    public async Task SaveFolderLimitsAsync()
    {
        // Raw values are kept to detect edits made during the save. The clamped pair is what gets
        // written.
        var draftFiles = FolderSessionWarnFileCount;
        var draftMegabytes = FolderSessionWarnTotalMegabytes;
        var (files, megabytes) = CurrentFolderLimits();
        // An empty box stops the save before any write. Clear runs first so the missing-limits
        // text replaces any earlier state instead of being mixed with it.
        if (files is null || megabytes is null)
        {
            FolderLimitsState.Clear();
            FolderLimitsState.ErrorMessage = FolderLimitsMissingText;
            return;
        }
        if (Commits is not null)
        {
            await Commits.CommitAsync(FolderLimitsState, async () =>
            {
                using var scope = _scopeFactory.CreateScope();
                await scope.ServiceProvider.GetRequiredService<ISettingsService>()
                    .SetManyAsync(FolderLimitsValues(files.Value, megabytes.Value));
            }, SettingsRefresh.None, onCommitted: () =>
            {
                _baseline = _baseline with
                {
                    FolderWarnFiles = files,
                    FolderWarnMegabytes = megabytes
                };
                // Clamped values replace the boxes only where the user hasn't typed since
                // submitting, the same draft check SaveAgentCommandAsync uses.
                if (FolderSessionWarnFileCount == draftFiles)
                {
                    FolderSessionWarnFileCount = files;
                }
                if (FolderSessionWarnTotalMegabytes == draftMegabytes)
                {
                    FolderSessionWarnTotalMegabytes = megabytes;
                }
                OnPropertyChanged(nameof(HasPendingTextChanges));
                OnPropertyChanged(nameof(HasUnsavedChanges));
            });
        }
        else
        {
            await RunGuardedAsync(async () =>
            {
                using var scope = _scopeFactory.CreateScope();
                await scope.ServiceProvider.GetRequiredService<ISettingsService>()
                    .SetManyAsync(FolderLimitsValues(files.Value, megabytes.Value));
                _baseline = _baseline with
                {
                    FolderWarnFiles = files,
                    FolderWarnMegabytes = megabytes
                };
                if (FolderSessionWarnFileCount == draftFiles)
                {
                    FolderSessionWarnFileCount = files;
                }
                if (FolderSessionWarnTotalMegabytes == draftMegabytes)
                {
                    FolderSessionWarnTotalMegabytes = megabytes;
                }
                OnPropertyChanged(nameof(HasPendingTextChanges));
                OnPropertyChanged(nameof(HasUnsavedChanges));
            });
        }
    }

    [RelayCommand]
    public void DiscardFolderLimits()
    {
        // Restores both limits from the baseline, which may be null if the saved baseline itself
        // had an empty limit.
        FolderSessionWarnFileCount = _baseline.FolderWarnFiles;
        FolderSessionWarnTotalMegabytes = _baseline.FolderWarnMegabytes;
        if (FolderLimitsState.ErrorMessage == FolderLimitsMissingText)
        {
            FolderLimitsState.Clear();
        }
    }

    /// <summary>
    /// Every profile operation shares ProfileState and, on the Commits path, requests the
    /// agent-options, profile and agent-status refreshes together.
    /// </summary>
    private async Task RunProfileOperationAsync(Func<Task> operation)
    {
        if (Commits is not null)
        {
            await Commits.CommitAsync(
                ProfileState,
                operation,
                SettingsRefresh.AgentOptions | SettingsRefresh.ClaudeProfiles | SettingsRefresh.AgentStatus);
        }
        else
        {
            await RunGuardedAsync(operation);
        }
    }

    /// <summary>
    /// The immutable record behind _baseline. Saves patch it with 'with' expressions member by
    /// member, and value equality drives HasUnsavedChanges.
    /// </summary>
    private sealed record WorkspaceSnapshot(
        string AgentCommand,
        string CustomHarnessName,
        bool Claude,
        bool Codex,
        bool OpenCode,
        bool Custom,
        string Shell,
        bool ClaudeTelemetry,
        bool LeftoverCleanup,
        int LeftoverCleanupDays,
        int? FolderWarnFiles,
        int? FolderWarnMegabytes)
    {
        /// <summary>
        /// Mirrors the field initializers and serves as the baseline until LoadAsync calls
        /// CaptureBaseline.
        /// </summary>
        public static WorkspaceSnapshot Default { get; } = new(
            "claude", string.Empty, true, true, true, false, "powershell", true, true, 14, 20000, 1024);
    }
}
