/*
 * Backs a settings page for which agent kinds a workspace may offer, the custom agent command, a
 * telemetry switch, and a list of accounts with their browser profile links. LoadAsync reads
 * settings, the install probe, the profile list and browser facts on a worker thread. It then sets
 * every switch with autosave held off and captures a WorkspaceSnapshot baseline, which
 * HasUnsavedChanges compares against. After load, each switch change goes through AutoSaveHarness
 * or AutoSave into the coordinator in Commits, which on success moves the baseline and on failure
 * puts the switch back to it. Text fields go through SettingsDraftGroup objects that save on
 * command. Antigravity and catalog kinds follow install state until their flag is stored or pinned
 * on.
 */
using System.Collections.ObjectModel;
using System.Collections.Immutable;
using System.Collections.Specialized;
using System.ComponentModel;
using Zensavex.App.Services;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.Domain.ValueObjects;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

public partial class WorkspacesSettingsViewModel : ViewModelBase, IClosableViewModel
{
    /// <summary>
    /// False while LoadAsync is setting switches from storage. AutoSaveHarness, AutoSave and both
    /// Follow…Install methods return early until it turns true, so loading never writes back what
    /// it just read.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Set around switch changes made by code (reverts, install-following, the post-commit sync) so
    /// the generated On…Changed hooks that call AutoSaveHarness or AutoSave do nothing for them.
    /// Each use resets it in a finally block.
    /// </summary>
    private bool _suppressAutosave;
    /// <summary>
    /// The custom switch value left by PersistAgentCommandAsync and read by
    /// OnAgentCommandCommitted, which relies on the persist step having run first for the same
    /// save.
    /// </summary>
    private bool _customAfterSave;

    /// <summary>
    /// Each storage or service call creates and disposes its own scope from this factory, so no
    /// resolved service outlives one operation.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;

    public WorkspacesSettingsViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
        // The agent-command draft edits AgentCommand and CustomHarnessName as one trimmed pair and
        // persists it through PersistAgentCommandAsync; OnAgentCommandCommitted then moves the
        // baseline. Null properties read as empty strings, so the pair never holds null.
        AgentCommandDraft = new SettingsDraftGroup<(string Command, string CustomName)>(
            () => (AgentCommand ?? string.Empty, CustomHarnessName ?? string.Empty),
            value => (AgentCommand, CustomHarnessName) = value,
            PersistAgentCommandAsync)
        {
            // Read through a lambda each time it is needed, so Commits can be assigned after
            // construction and still be picked up.
            Coordinator = () => Commits,
            Normalize = value => (value.Command.Trim(), value.CustomName.Trim()),
            Refresh = SettingsRefresh.AgentOptions,
            Committed = OnAgentCommandCommitted
        };
        // Track is handed both property names the getter reads, tying the draft to edits of either
        // field.
        AgentCommandDraft.Track(this, nameof(AgentCommand), nameof(CustomHarnessName));
        // The new-account draft wraps NewClaudeProfileName and saves through AddAccountAsync; on
        // commit OnAccountAdded empties the box and closes it.
        NewAccountDraft = new SettingsDraftGroup<string>(
            () => NewClaudeProfileName ?? string.Empty,
            value => NewClaudeProfileName = value,
            AddAccountAsync)
        {
            Coordinator = () => Commits,
            Normalize = value => value.Trim(),
            Refresh = SettingsRefresh.AgentOptions | SettingsRefresh.ClaudeProfiles | SettingsRefresh.AgentStatus,
            Committed = _ => OnAccountAdded()
        };
        NewAccountDraft.Track(this, nameof(NewClaudeProfileName));
        // Keeps HasCreatedProfiles in step with every add, remove or clear of the rows.
        ClaudeProfiles.CollectionChanged += OnClaudeProfilesChanged;
    }

    /// The general tab's profile area is only worth its space once a real account
    /// exists; before that it is just another toggle.
    public bool HasCreatedProfiles
        => ClaudeProfiles.Any(row => !row.IsDefault);

    /// The custom card is titled by the saved name, or a plain label without one.
    public string CustomAgentCardTitle
        => string.IsNullOrWhiteSpace(_baseline.CustomHarnessName)
            ? "Custom command"
            : _baseline.CustomHarnessName.Trim();

    public SettingsDraftGroup<(string Command, string CustomName)> AgentCommandDraft { get; }
    /// <summary>
    /// Mirrors the draft's own save state so a binding can reach it without going through the
    /// draft.
    /// </summary>
    public SettingsSaveState AgentCommandState => AgentCommandDraft.State;
    public SettingsDraftGroup<string> NewAccountDraft { get; }
    /// True once a stored status check has confirmed codex.
    public bool CodexStatusConfirmed { get; private set; }
    /// <summary>
    /// Exposes the live catalog switch map, which holds every catalog kind from construction
    /// onward.
    /// </summary>
    public IReadOnlyDictionary<string, bool> CatalogHarnessEnabled => _catalogEnabled;

    /// <summary>
    /// Unknown kinds read as off rather than throwing.
    /// </summary>
    public bool IsCatalogHarnessEnabled(string kind) => _catalogEnabled.TryGetValue(kind, out var on) && on;

    /// <summary>
    /// Kinds outside the catalog, or a value equal to the current one, are ignored. The switch
    /// moves at once; AutoSaveHarness then either commits it, moving the baseline, or reverts the
    /// switch to the baseline value.
    /// </summary>
    public void SetCatalogHarnessEnabled(string kind, bool value)
    {
        if (!_catalogEnabled.TryGetValue(kind, out var current) || current == value)
            return;
        ApplyCatalogEnabled(kind, value);
        AutoSaveHarness(kind, value,
            committed: () => _baseline = _baseline.WithHarness(kind, value),
            revert: () => ApplyCatalogEnabled(kind, _baseline.IsOn(kind)));
    }

    /// The last agent switch stays on: a workspace can't run with no agent at all.
    public bool CanToggleCatalogHarness(string kind)
        => !IsCatalogHarnessEnabled(kind) || EnabledAgentCount > 1;

    /// One place a catalog switch changes, so the counts and the unsaved state
    /// follow it.
    private void ApplyCatalogEnabled(string kind, bool value)
    {
        // A repeat call with the same value returns early, so a revert that lands on the current
        // value raises no notifications.
        if (_catalogEnabled.TryGetValue(kind, out var current) && current == value) return;
        _catalogEnabled[kind] = value;
        RaiseEnabledCounts();
        OnPropertyChanged(nameof(HasUnsavedChanges));
    }

    /// <summary>
    /// Catalog switches aren't generated properties, so the count and every CanToggle flag that
    /// depends on them are raised by hand here.
    /// </summary>
    private void RaiseEnabledCounts()
    {
        OnPropertyChanged(nameof(CatalogHarnessEnabled));
        OnPropertyChanged(nameof(EnabledAgentCount));
        OnPropertyChanged(nameof(CanToggleClaude));
        OnPropertyChanged(nameof(CanToggleCodex));
        OnPropertyChanged(nameof(CanToggleOpenCode));
        OnPropertyChanged(nameof(CanToggleAntigravity));
        OnPropertyChanged(nameof(CanToggleCustom));
    }

    /// <summary>
    /// Counts the five built-in switches plus every catalog switch that is on. Example: claude and
    /// codex on, the other built-ins off and one catalog kind on gives 3.
    /// </summary>
    public int EnabledAgentCount
        => (ClaudeHarnessEnabled ? 1 : 0)
            + (CodexHarnessEnabled ? 1 : 0)
            + (OpenCodeHarnessEnabled ? 1 : 0)
            + (AntigravityHarnessEnabled ? 1 : 0)
            + (CustomHarnessEnabled ? 1 : 0)
            + _catalogEnabled.Values.Count(on => on);

    /// <summary>
    /// A switch that is off can always be turned on; one that is on can be turned off only while
    /// another agent is also on. With EnabledAgentCount at 1 and claude on, CanToggleClaude is
    /// false.
    /// </summary>
    public bool CanToggleClaude => !ClaudeHarnessEnabled || EnabledAgentCount > 1;
    public bool CanToggleCodex => !CodexHarnessEnabled || EnabledAgentCount > 1;
    public bool CanToggleOpenCode => !OpenCodeHarnessEnabled || EnabledAgentCount > 1;
    public bool CanToggleAntigravity => !AntigravityHarnessEnabled || EnabledAgentCount > 1;
    public bool CanToggleCustom => !CustomHarnessEnabled || EnabledAgentCount > 1;

    /// <summary>
    /// Each harness switch raises HasUnsavedChanges, the count and all five CanToggle flags, since
    /// turning any one off can lock the last switch still on.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    [NotifyPropertyChangedFor(nameof(EnabledAgentCount))]
    [NotifyPropertyChangedFor(nameof(CanToggleClaude))]
    [NotifyPropertyChangedFor(nameof(CanToggleCodex))]
    [NotifyPropertyChangedFor(nameof(CanToggleOpenCode))]
    [NotifyPropertyChangedFor(nameof(CanToggleAntigravity))]
    [NotifyPropertyChangedFor(nameof(CanToggleCustom))]
    private bool antigravityHarnessEnabled;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    [NotifyPropertyChangedFor(nameof(EnabledAgentCount))]
    [NotifyPropertyChangedFor(nameof(CanToggleClaude))]
    [NotifyPropertyChangedFor(nameof(CanToggleCodex))]
    [NotifyPropertyChangedFor(nameof(CanToggleOpenCode))]
    [NotifyPropertyChangedFor(nameof(CanToggleAntigravity))]
    [NotifyPropertyChangedFor(nameof(CanToggleCustom))]
    private bool customHarnessEnabled;

    // Whether antigravity's switch has been stored; until it is, the switch
    // follows the install state.
    private bool _antigravityFlagStored;

    [ObservableProperty]
    private string? statusMessage;

    /// <summary>
    /// Starts with a null record for each kind in AgentCheckRecord.Kinds; LoadAsync replaces the
    /// whole map with the parsed stored checks.
    /// </summary>
    public IReadOnlyDictionary<string, AgentCheckRecord?> LastChecks { get; private set; }
        = AgentCheckRecord.Kinds.ToDictionary(kind => kind, _ => (AgentCheckRecord?)null);

    /// <summary>
    /// The last values known to be stored. HasUnsavedChanges, every revert and CustomAgentCardTitle
    /// read it; LoadAsync, SaveAsync, each autosave commit and the install followers move it.
    /// </summary>
    private WorkspaceSnapshot _baseline = WorkspaceSnapshot.Default;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    private string agentCommand = "claude";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    private string customHarnessName = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    [NotifyPropertyChangedFor(nameof(EnabledAgentCount))]
    [NotifyPropertyChangedFor(nameof(CanToggleClaude))]
    [NotifyPropertyChangedFor(nameof(CanToggleCodex))]
    [NotifyPropertyChangedFor(nameof(CanToggleOpenCode))]
    [NotifyPropertyChangedFor(nameof(CanToggleAntigravity))]
    [NotifyPropertyChangedFor(nameof(CanToggleCustom))]
    private bool claudeHarnessEnabled = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    [NotifyPropertyChangedFor(nameof(EnabledAgentCount))]
    [NotifyPropertyChangedFor(nameof(CanToggleClaude))]
    [NotifyPropertyChangedFor(nameof(CanToggleCodex))]
    [NotifyPropertyChangedFor(nameof(CanToggleOpenCode))]
    [NotifyPropertyChangedFor(nameof(CanToggleAntigravity))]
    [NotifyPropertyChangedFor(nameof(CanToggleCustom))]
    private bool codexHarnessEnabled = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    [NotifyPropertyChangedFor(nameof(EnabledAgentCount))]
    [NotifyPropertyChangedFor(nameof(CanToggleClaude))]
    [NotifyPropertyChangedFor(nameof(CanToggleCodex))]
    [NotifyPropertyChangedFor(nameof(CanToggleOpenCode))]
    [NotifyPropertyChangedFor(nameof(CanToggleAntigravity))]
    [NotifyPropertyChangedFor(nameof(CanToggleCustom))]
    private bool openCodeHarnessEnabled = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    private bool claudeTelemetryEnabled = true;

    /// <summary>
    /// Seeded with every catalog kind set to false. Its keys are never added or removed afterwards;
    /// only the values change.
    /// </summary>
    private readonly Dictionary<string, bool> _catalogEnabled = AiHarness.CatalogOptions
        .ToDictionary(option => option.Kind, _ => false, StringComparer.Ordinal);

    // Catalog kinds whose switch has been stored.
    private ImmutableHashSet<string> _catalogFlagStored =
        ImmutableHashSet.Create<string>(StringComparer.Ordinal);

    /// <summary>
    /// The install probe result. It starts Unknown, is replaced on load and is patched per kind by
    /// the Follow…Install methods; PersistAgentCommandAsync passes it to
    /// HarnessAvailability.LoadAsync.
    /// </summary>
    private InstalledHarnesses _installed = InstalledHarnesses.Unknown;

    internal InstalledHarnesses Installed => _installed;

    /// Every account the picker can offer, default first.
    public ObservableCollection<ClaudeProfileRowViewModel> ClaudeProfiles { get; } = [];

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AddClaudeProfileCommand))]
    private string newClaudeProfileName = string.Empty;

    /// <summary>
    /// One escape registration per row in browser setup. Each is disposed when setup is cancelled,
    /// when the row is removed or when the rows are rebuilt.
    /// </summary>
    private readonly Dictionary<ClaudeProfileRowViewModel, IDisposable> _chromeEscapes = [];

    /// <summary>
    /// A row with a rename draft asks the draft; one without compares its shown name to the stored
    /// profile name.
    /// </summary>
    public bool HasPendingTextChanges
        => AgentCommandDraft.IsDirty
            || ClaudeProfiles.Any(row => row.RenameDraft?.IsDirty ?? row.Name != row.Profile.Name)
            || NewAccountDraft.IsDirty;
    /// <summary>
    /// Optional. While null, AutoSave and AutoSaveHarness write nothing and profile operations run
    /// through RunGuardedAsync instead.
    /// </summary>
    public SettingsCommitCoordinator? Commits { get; set; }
    public SettingsSaveState HarnessState { get; } = new();
    public SettingsSaveState TelemetryState { get; } = new();
    public SettingsSaveState ProfileState { get; } = new();
    /// <summary>
    /// Uses WorkspaceSnapshot's own Equals, so the catalog set is matched by content.
    /// </summary>
    public bool HasUnsavedChanges => _baseline != CurrentValues();

    /// <summary>
    /// Reverts text only; switches are left alone since they autosave. Row names are reset straight
    /// from each stored profile name, and every rename box closes.
    /// </summary>
    public void DiscardTextChanges()
    {
        DiscardAgentCommand();
        NewAccountDraft.RevertCommand.Execute(null);
        IsAddingAccount = false;
        foreach (var row in ClaudeProfiles)
        {
            row.Name = row.Profile.Name;
            row.IsRenaming = false;
        }
        OnPropertyChanged(nameof(HasPendingTextChanges));
    }

    public Func<ClaudeProfile, Task>? RequestClaudeLoginAsync { get; set; }

    public event EventHandler<ClaudeProfile>? ClaudeLoginRequested;

    /// <summary>
    /// Matches by reference against the page state, the new-account draft state and every row's
    /// rename state, so a caller can tell whether a save state belongs to this page.
    /// </summary>
    public bool OwnsProfileState(SettingsSaveState state)
        => ReferenceEquals(state, ProfileState)
            || ReferenceEquals(state, NewAccountDraft.State)
            || ClaudeProfiles.Any(row => ReferenceEquals(row.RenameDraft?.State, state));

    [RelayCommand]
    private Task LoadClaudeProfilesAsync() => RunGuardedAsync(async () =>
    {
        // Reading runs on a worker thread; the rows are built after the await, back on the
        // caller's context.
        var (profiles, chrome) = await Task.Run(ReadProfilesAsync);
        ShowProfiles(profiles);
        ApplyChromeFacts(chrome);
    });

    /// <summary>
    /// Returns two nulls when no IClaudeProfileService is registered.
    /// </summary>
    private async Task<(IReadOnlyList<ClaudeProfile>? Profiles, ChromeFacts? Chrome)> ReadProfilesAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        if (scope.ServiceProvider.GetService<IClaudeProfileService>() is not { } service)
            return (null, null);
        var profiles = await service.GetDisplayListAsync();
        return (profiles, ReadChromeFacts(scope.ServiceProvider, profiles));
    }

    private void ShowProfiles(IReadOnlyList<ClaudeProfile>? profiles)
    {
        // Null means no profile service was available, so the existing rows stay as they are.
        if (profiles is null) return;
        // The registrations belong to rows about to be discarded, so they are disposed before the
        // collection is cleared.
        ReleaseChromeEscapes();
        ClaudeProfiles.Clear();
        foreach (var profile in profiles)
            ClaudeProfiles.Add(NewRow(profile));
        OnPropertyChanged(nameof(HasPendingTextChanges));
    }

    /// <summary>
    /// Each row gets its own rename draft that reads and writes row.Name, trims, rejects an empty
    /// result with "Enter a name." and persists through RenameAsync. Example: "  Work " is saved as
    /// "Work"; "   " fails validation.
    /// </summary>
    private ClaudeProfileRowViewModel NewRow(ClaudeProfile profile)
    {
        var row = new ClaudeProfileRowViewModel(profile) { Owner = this };
        row.RenameDraft = new SettingsDraftGroup<string>(
            () => row.Name,
            value => row.Name = value,
            name => RenameAsync(row, name))
        {
            Coordinator = () => Commits,
            Normalize = value => value.Trim(),
            Validate = value => value.Length == 0 ? "Enter a name." : null,
            Refresh = SettingsRefresh.AgentOptions | SettingsRefresh.ClaudeProfiles | SettingsRefresh.AgentStatus,
            Committed = name =>
            {
                row.Renamed(name);
                row.IsRenaming = false;
            }
        };
        row.RenameDraft.Track(row, nameof(ClaudeProfileRowViewModel.Name));
        // Any row property change re-raises HasPendingTextChanges, since the row's name or draft
        // may have changed.
        row.PropertyChanged += (_, _) => OnPropertyChanged(nameof(HasPendingTextChanges));
        return row;
    }

    private void OnClaudeProfilesChanged(object? sender, NotifyCollectionChangedEventArgs e)
        => OnPropertyChanged(nameof(HasCreatedProfiles));

    /// Opens the inline name box in place of the "new account" button; the add
    /// itself only happens on Create, which keeps a typo or an abandoned click
    /// from leaving a half-configured scratch folder behind.
    [RelayCommand]
    private void StartAddAccount() => IsAddingAccount = true;

    /// <summary>
    /// Runs only while the name box holds non-blank text; the name property re-evaluates that on
    /// each edit. The add goes through the draft's save, so trimming and the coordinator still
    /// apply.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAddClaudeProfile))]
    private Task AddClaudeProfileAsync() => NewAccountDraft.SaveCommand.ExecuteAsync(null);

    private bool CanAddClaudeProfile => !string.IsNullOrWhiteSpace(NewClaudeProfileName);

    [ObservableProperty]
    private bool isAddingAccount;

    [RelayCommand]
    private void CancelAddAccount()
    {
        // A cancel while the save is in flight is ignored, so the draft isn't reverted under it.
        if (NewAccountDraft.IsSaving) return;
        NewAccountDraft.RevertCommand.Execute(null);
        IsAddingAccount = false;
    }

    /// <summary>
    /// The new-account draft's persist step, called with the trimmed name. The row is added before
    /// provisioning so it can show busy; a provisioning failure keeps the account and turns the
    /// exception into a row warning passed through GitUrlSecurity.RedactText.
    /// </summary>
    private async Task AddAccountAsync(string submitted)
    {
        using var scope = _scopeFactory.CreateScope();
        if (scope.ServiceProvider.GetService<IClaudeProfileService>() is not { } service) return;
        var created = await service.CreateAsync(submitted);
        var row = NewRow(created);
        ClaudeProfiles.Add(row);
        if (scope.ServiceProvider.GetService<IClaudeProfileProvisioner>() is { } provisioner)
        {
            row.IsBusy = true;
            try
            {
                var result = await provisioner.ProvisionAsync(created);
                // Several warnings are joined with spaces into one line; an empty list clears the
                // warning.
                row.Warning = result.Warnings.Count == 0 ? null : string.Join(" ", result.Warnings);
            }
            catch (Exception ex)
            {
                row.Warning = $"Account saved; couldn't finish setup. {GitUrlSecurity.RedactText(ex.Message)}";
            }
            finally { row.IsBusy = false; }
        }
        StatusMessage = $"Added {created.Name}. Sign it in to start using it.";
        // Browser facts are re-read so the new row gets its link and extension state.
        await RefreshChromeAsync();
    }

    private void OnAccountAdded()
    {
        NewAccountDraft.Load(string.Empty);
        IsAddingAccount = false;
    }

    /// The account-specific twin of Test my setup: the right account, not
    /// whoever happens to be signed in. Doubles as the picker's picture of who
    /// each account actually is.
    [RelayCommand]
    private Task TestClaudeProfileAsync(ClaudeProfileRowViewModel row)
        => RunProfileOperationAsync(async () =>
    {
        // The whole check runs through RunProfileOperationAsync; a missing validator leaves the
        // row untouched.
        if (row is null) return;
        using var scope = _scopeFactory.CreateScope();
        if (scope.ServiceProvider.GetService<IClaudeProfileValidator>() is not { } validator) return;
        row.IsBusy = true;
        try
        {
            var status = await validator.CheckAsync(row.Profile);
            row.Apply(status);
            // Cache what this account really is so the picker shows it before
            // the next check, and so a later sign-out changes the answer.
            if (status.Error is null &&
                scope.ServiceProvider.GetService<IClaudeProfileService>() is { } service)
            {
                // Only a check with no error is cached. The default account stores its identity
                // through SetDefaultAccountAsync; any other account is updated as a copy of its
                // profile, with LastVerifiedAt set to now when signed in and cleared otherwise.
                if (row.IsDefault)
                    await service.SetDefaultAccountAsync(status.Email, status.AccountLabel);
                else
                    await service.UpdateAsync(row.Profile with
                    {
                        AccountEmail = status.Email,
                        AccountLabel = status.AccountLabel,
                        LastVerifiedAt = status.LoggedIn ? DateTime.UtcNow : null
                    });
            }
        }
        finally
        {
            row.IsBusy = false;
        }
    });

    [RelayCommand]
    private async Task SignInClaudeProfileAsync(ClaudeProfileRowViewModel row)
    {
        if (row is null) return;
        // The awaited delegate wins when set; otherwise the event is raised. With neither, nothing
        // happens.
        if (RequestClaudeLoginAsync is { } request)
            await request(row.Profile);
        else
            ClaudeLoginRequested?.Invoke(this, row.Profile);
    }
    [RelayCommand]
    private void StartRenameClaudeProfile(ClaudeProfileRowViewModel row)
    {
        if (row is null) return;
        row.IsRenaming = true;
    }

    [RelayCommand]
    private Task RenameClaudeProfileAsync(ClaudeProfileRowViewModel row)
        => row?.RenameDraft?.SaveCommand.ExecuteAsync(null) ?? Task.CompletedTask;

    [RelayCommand]
    private void CancelRenameClaudeProfile(ClaudeProfileRowViewModel row)
    {
        // A null row, a missing draft or a save in flight all return without touching the row.
        var draft = row?.RenameDraft;
        if (draft is null || draft.IsSaving)
            return;
        draft.RevertCommand.Execute(null);
        row!.IsRenaming = false;
    }

    /// <summary>
    /// Persist step for a row's rename draft, called with the trimmed, validated name. The default
    /// account is renamed through SetDefaultNameAsync; any other is written back as a copy of its
    /// profile with the new name.
    /// </summary>
    private async Task RenameAsync(ClaudeProfileRowViewModel row, string submitted)
    {
        using var scope = _scopeFactory.CreateScope();
        if (scope.ServiceProvider.GetService<IClaudeProfileService>() is not { } service)
            return;
        if (row.IsDefault)
            await service.SetDefaultNameAsync(submitted);
        else
            await service.UpdateAsync(row.Profile with { Name = submitted });
        StatusMessage = "Renamed.";
    }

    [RelayCommand]
    private Task RemoveClaudeProfileAsync(ClaudeProfileRowViewModel row)
        => RunProfileOperationAsync(async () =>
    {
        // Rows that aren't removable return before any service is resolved.
        if (row is null || !row.IsRemovable)
            return;
        using var scope = _scopeFactory.CreateScope();
        if (scope.ServiceProvider.GetService<IClaudeProfileService>() is not { } service)
            return;
        await service.RemoveAsync(row.Id);
        // Disposed before the row leaves the list, so no escape handler keeps pointing at a
        // removed row.
        if (_chromeEscapes.Remove(row, out var escape))
            escape.Dispose();
        ClaudeProfiles.Remove(row);
        // Names the default row in the message, or the literal "Default" when no default row is
        // shown.
        var fallback = ClaudeProfiles.FirstOrDefault(r => r.IsDefault)?.Name ?? "Default";
        StatusMessage = $"Removed {row.Profile.Name}. Its folder is left on disk; workspaces that used it fall back to {fallback}.";
    });

    public SettingsEscapeHandlers? EscapeHandlers { get; set; }

    /// <summary>
    /// Everything the account rows show about the real Chrome, gathered off
    /// the UI thread.
    /// </summary>
    internal sealed record ChromeFacts(
        bool Installed,
        IReadOnlyList<ChromeProfileInfo> Profiles,
        IReadOnlyDictionary<string, bool> ExtensionByDirectory,
        IReadOnlyDictionary<Guid, bool?> EnabledByAccount);

    /// <summary>
    /// Each caller runs this inside Task.Run. Returns null when every profile is the default, which
    /// ApplyChromeFacts treats as nothing to show.
    /// </summary>
    private static ChromeFacts? ReadChromeFacts(IServiceProvider services, IReadOnlyList<ClaudeProfile> profiles)
    {
        if (!profiles.Any(profile => !profile.IsDefault))
            return null;
        // With no browser service, or the browser not installed, the facts say Installed is false
        // and carry empty maps, so rows can still show the not-installed state.
        if (services.GetService<IChromeBrowser>() is not { IsInstalled: true } chrome)
            return new ChromeFacts(
                false, [], new Dictionary<string, bool>(StringComparer.Ordinal), new Dictionary<Guid, bool?>());
        var all = chrome.ListProfiles();
        var extensions = new Dictionary<string, bool>(StringComparer.Ordinal);
        // Each distinct linked directory is checked once, keyed ordinally. When the directory is
        // among the listed profiles, that entry's extension flag is used; otherwise the browser is
        // asked about that directory directly.
        foreach (var directory in profiles.Select(profile => profile.ChromeProfileDirectory).OfType<string>())
        {
            if (!extensions.ContainsKey(directory))
                extensions[directory] = all.FirstOrDefault(p => p.Directory == directory)?.HasClaudeExtension
                    ?? chrome.HasClaudeExtension(directory);
        }
        var setup = services.GetService<IClaudeChromeSetup>();
        // Every account gets an entry; without an IClaudeChromeSetup service, every value is null.
        var enabled = profiles.ToDictionary(p => p.Id, p => setup?.IsEnabledByDefault(p));
        return new ChromeFacts(true, all, extensions, enabled);
    }

    private void ApplyChromeFacts(ChromeFacts? facts)
    {
        if (facts is null) return;
        // When the default account has the feature on by default, every row reports it on.
        // Example: default true and a row false shows true; default null or false leaves each row
        // to its own value, with null read as false.
        var defaultSettled = facts.EnabledByAccount.GetValueOrDefault(ClaudeProfile.DefaultId) ?? false;
        foreach (var row in ClaudeProfiles)
        {
            var directory = row.Profile.ChromeProfileDirectory;
            // A row without a linked directory gets no name and no extension; a linked directory
            // missing from the listed profiles gets a null name.
            var name = directory is null
                ? null
                : facts.Profiles.FirstOrDefault(p => p.Directory == directory)?.Name;
            var hasExtension = directory is not null
                && facts.ExtensionByDirectory.GetValueOrDefault(directory);
            row.ApplyChrome(facts.Installed, name, hasExtension,
                defaultSettled || (facts.EnabledByAccount.GetValueOrDefault(row.Id) ?? false));
        }
    }

    /// <summary>
    /// Re-reads the Chrome link of every row off the UI thread. Cheap, and
    /// nothing here writes, so it is safe to call whenever the page has
    /// profiles worth showing.
    /// </summary>
    public async Task RefreshChromeAsync()
    {
        // Skips the read when only the default row exists, matching ReadChromeFacts' null case.
        if (!HasCreatedProfiles) return;
        // The profile list is copied on the calling thread before the worker starts, so the worker
        // never reads the observable collection.
        var profiles = ClaudeProfiles.Select(row => row.Profile).ToList();
        // Any failure is ignored and the rows keep their previous browser facts.
        try
        {
            ApplyChromeFacts(await Task.Run(() =>
            {
                using var scope = _scopeFactory.CreateScope();
                return ReadChromeFacts(scope.ServiceProvider, profiles);
            }));
        }
        catch (Exception)
        {
        }
    }

    /// The account's whole Chrome line is one action: set up an unlinked one,
    /// open a linked one.
    [RelayCommand]
    private Task ChromeLineActionAsync(ClaudeProfileRowViewModel row)
        => row is null
            ? Task.CompletedTask
            : !row.IsChromeLinked ? StartChromeSetupAsync(row) : OpenChromeAsync(row);

    /// Opens the picker with the profiles Chrome could reuse for this account.
    /// Taken ones are left out rather than greyed: two accounts never share a
    /// context, so there is nothing to show them except as not an option.
    [RelayCommand]
    private async Task StartChromeSetupAsync(ClaudeProfileRowViewModel row)
    {
        if (row is null) return;
        // Directories linked to other accounts are left out of the choices, compared
        // case-insensitively.
        var taken = ClaudeProfiles
            .Where(other => other != row)
            .Select(other => other.Profile.ChromeProfileDirectory)
            .OfType<string>()
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Profiles are listed on a worker thread. A missing browser service or any failure yields
        // an empty list, leaving only the new-profile choice.
        IReadOnlyList<ChromeProfileInfo> profiles;
        try
        {
            profiles = await Task.Run(() =>
            {
                using var scope = _scopeFactory.CreateScope();
                return scope.ServiceProvider.GetService<IChromeBrowser>()?.ListProfiles()
                    ?? [];
            });
        }
        catch (Exception)
        {
            profiles = [];
        }
        row.ChromeChoices.Clear();
        // The new-profile choice has no directory and is always first; it is also the fallback
        // selection.
        var fresh = new ChromeProfileChoice(null, "New Chrome profile (recommended)");
        row.ChromeChoices.Add(fresh);
        foreach (var profile in profiles.Where(p => !taken.Contains(p.Directory)))
            row.ChromeChoices.Add(new ChromeProfileChoice(profile.Directory,
                profile.HasClaudeExtension
                    ? $"{profile.DisplayName} · Claude extension added"
                    : profile.DisplayName));
        // Preselects the row's current linked directory when it is still offered, otherwise the
        // new-profile choice.
        row.SelectedChromeChoice = row.ChromeChoices.FirstOrDefault(choice =>
                choice.Directory is not null
                && string.Equals(choice.Directory, row.Profile.ChromeProfileDirectory,
                    StringComparison.OrdinalIgnoreCase))
            ?? fresh;
        // Clears the outcome of any earlier open before the picker shows.
        row.ChromeOpened = false;
        row.ChromeEnableText = null;
        row.IsSettingUpChrome = true;
        // Registers at most one escape handler per row; without EscapeHandlers, escape isn't wired
        // at all.
        if (EscapeHandlers is not null && !_chromeEscapes.ContainsKey(row))
            _chromeEscapes[row] = EscapeHandlers.Register(() =>
            {
                // Returns false when the row has already left setup, and true after cancelling it.
                if (!row.IsSettingUpChrome) return false;
                CancelChromeSetup(row);
                return true;
            });
    }

    [RelayCommand]
    private void CancelChromeSetup(ClaudeProfileRowViewModel row)
    {
        if (row is null) return;
        row.IsSettingUpChrome = false;
        row.ChromeOpened = false;
        if (_chromeEscapes.Remove(row, out var escape))
            escape.Dispose();
    }

    /// <summary>
    /// Disposes every registration and empties the map; used when the rows are rebuilt.
    /// </summary>
    private void ReleaseChromeEscapes()
    {
        foreach (var escape in _chromeEscapes.Values) escape.Dispose();
        _chromeEscapes.Clear();
    }

    /// Opens Chrome on a new profile or the chosen one with the Claude extension
    /// page and the sign-in page, links that profile to the account and, for an
    /// extra account, turns Claude in Chrome on by default.
    [RelayCommand]
    private Task OpenChromeForSetupAsync(ClaudeProfileRowViewModel row)
        => RunProfileOperationAsync(async () =>
    {
        // Needs a selected choice plus both the browser and profile services; if any one is
        // missing, it returns without doing anything.
        if (row?.SelectedChromeChoice is not { } choice) return;
        using var scope = _scopeFactory.CreateScope();
        if (scope.ServiceProvider.GetService<IChromeBrowser>() is not { } chrome
            || scope.ServiceProvider.GetService<IClaudeProfileService>() is not { } service) return;
        // A null directory means the new-profile choice, so a fresh directory name is derived from
        // the account name on a worker thread.
        var directory = choice.Directory
            ?? await Task.Run(() => chrome.NewProfileDirectoryName(row.Profile.Name));
        // The browser is opened before the link is stored, so an exception while opening leaves
        // the account unlinked.
        await chrome.OpenAsync(directory,
        [
            "https://chromewebstore.google.com/detail/claude/fcoeoabgfenejglbffodgkkbkcdhcgfn",
            "https://claude.ai/login"
        ]);
        await service.SetChromeProfileAsync(row.Id, directory);
        row.ChromeLinked(directory);
        var setup = scope.ServiceProvider.GetService<IClaudeChromeSetup>();
        string? enableText = null;
        // A non-default account gets the feature switched on and a message for either outcome,
        // with the error text appended when there is one. For the default account nothing is
        // changed; a message appears only when the check returns false, and a null result gives
        // none.
        if (setup is not null && !row.IsDefault)
        {
            var result = await setup.EnableByDefaultAsync(row.Profile);
            enableText = result.Outcome == ClaudeChromeEnableOutcome.Enabled
                ? $"Claude in Chrome is on for {row.Profile.Name}."
                : $"Couldn't turn Claude in Chrome on for {row.Profile.Name}{(string.IsNullOrWhiteSpace(result.Error) ? "." : $": {result.Error}")} Run /chrome in a {row.Profile.Name} workspace and choose \"Enabled by default\".";
        }
        else if (setup is not null
            && await Task.Run(() => setup.IsEnabledByDefault(row.Profile)) == false)
            enableText = "Claude in Chrome is off in your own Claude: run /chrome in a terminal to turn it on.";
        row.ChromeEnableText = enableText;
        row.ChromeOpened = true;
        // Re-read so the row's line shows the new link and extension state.
        await RefreshChromeAsync();
    });

    [RelayCommand]
    private Task OpenChromeAsync(ClaudeProfileRowViewModel row)
        => RunGuardedAsync(async () =>
    {
        // Nothing opens for an unlinked row or when no browser service is registered.
        var directory = row?.Profile.ChromeProfileDirectory;
        if (directory is null) return;
        using var scope = _scopeFactory.CreateScope();
        if (scope.ServiceProvider.GetService<IChromeBrowser>() is not { } chrome) return;
        // Existing profiles already chose whether the person needs the Web
        // Store; do not turn a routine open into another extension tab.
        IReadOnlyList<string> pages = !row!.ChromeHasExtension
            ?
            [
                "https://chromewebstore.google.com/detail/claude/fcoeoabgfenejglbffodgkkbkcdhcgfn",
                "https://claude.ai/login"
            ]
            : [];
        await chrome.OpenAsync(directory, pages);
    });

    /// Only the link: the kept signed-in profile stays on disk for when a
    /// different context is wanted later.
    [RelayCommand]
    private Task UnlinkChromeAsync(ClaudeProfileRowViewModel row)
        => RunProfileOperationAsync(async () =>
    {
        // Only the stored link is cleared. CancelChromeSetup below also closes the row's setup and
        // releases its escape handler.
        if (row is null || !row.IsChromeLinked) return;
        using var scope = _scopeFactory.CreateScope();
        if (scope.ServiceProvider.GetService<IClaudeProfileService>() is not { } service)
            return;
        await service.SetChromeProfileAsync(row.Id, null);
        row.ChromeLinked(null);
        CancelChromeSetup(row);
        await RefreshChromeAsync();
    });

    [RelayCommand]
    public Task LoadAsync() => RunGuardedAsync(async () =>
    {
        // Loading sets every switch at once; autosave stays off until the
        // saved copy has become the whole page.
        _loaded = false;
        // Everything is read in one worker-thread pass before any property is touched.
        var page = await Task.Run(ReadPageAsync);
        var (values, _, _, _) = page;
        // A missing command falls back to "claude"; the custom name is trimmed, with null read as
        // empty.
        AgentCommandDraft.Load((values["terminal.agentCommand"] ?? "claude", values["terminal.customHarnessName"]?.Trim() ?? string.Empty));
        _installed = page.Installed;
        // Antigravity's flag counts as stored only when the stored text parses as a boolean; a
        // missing or garbled value leaves it following install state.
        _antigravityFlagStored = bool.TryParse(values[SettingsKeys.TerminalHarnessEnabled("antigravity")], out _);
        // HarnessAvailability combines stored flags with the install probe. Setting the switches
        // below fires their change hooks, which return early because _loaded is false.
        var enabled = HarnessAvailability.FromValues(values, page.Installed);
        ClaudeHarnessEnabled = enabled.Claude;
        CodexHarnessEnabled = enabled.Codex;
        OpenCodeHarnessEnabled = enabled.OpenCode;
        AntigravityHarnessEnabled = enabled.Antigravity;
        CustomHarnessEnabled = enabled.Custom;
        // The same stored-flag test runs per catalog kind, read with GetValueOrDefault so a kind
        // absent from the result counts as not stored.
        _catalogFlagStored = AiHarness.CatalogOptions
            .Where(option => bool.TryParse(
                values.GetValueOrDefault(SettingsKeys.TerminalHarnessEnabled(option.Kind)),
                out _))
            .Select(option => option.Kind)
            .ToImmutableHashSet(StringComparer.Ordinal);
        // The keys are copied first because the loop writes into the same dictionary. Writing the
        // map directly skips ApplyCatalogEnabled, so the counts are raised once afterwards.
        foreach (var kind in _catalogEnabled.Keys.ToList())
            _catalogEnabled[kind] = enabled.IsEnabled(kind);
        RaiseEnabledCounts();
        // Missing or unparseable values read as on; only a stored false, in any case bool.TryParse
        // accepts, turns telemetry off.
        ClaudeTelemetryEnabled = !bool.TryParse(values["claudeCode.telemetryEnabled"], out var telemetry) || telemetry;
        LastChecks = AgentCheckRecord.Kinds.ToDictionary(
            kind => kind, kind => AgentCheckRecord.Parse(kind, values[SettingsKeys.AgentLastCheck(kind)]));
        CodexStatusConfirmed = AgentChecks.IsConfirmed(values["codex.statusConfirmedAt"]);
        // Rows and browser facts are rebuilt from the same read, so they describe the same
        // profiles.
        ShowProfiles(page.Profiles);
        ApplyChromeFacts(page.Chrome);
        // The baseline is taken only after every value above is set, and autosave is enabled after
        // that.
        CaptureBaseline();
        _loaded = true;
    });

    /// <summary>
    /// Settings, profiles, the install probe and browser facts all come from one scope. Without a
    /// profile service, profiles and browser facts are null; without AgentCliPresence, the install
    /// state stays Unknown.
    /// </summary>
    private async Task<PageValues> ReadPageAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var values = await scope.ServiceProvider.GetRequiredService<ISettingsService>().GetManyAsync(_pageKeys);
        var profiles = scope.ServiceProvider.GetService<IClaudeProfileService>() is { } service
            ? await service.GetDisplayListAsync()
            : null;
        var installed = scope.ServiceProvider.GetService<AgentCliPresence>()?.Probe()
            ?? InstalledHarnesses.Unknown;
        return new PageValues(values, profiles, installed,
            profiles is null ? null : ReadChromeFacts(scope.ServiceProvider, profiles));
    }

    private sealed record PageValues(
        IReadOnlyDictionary<string, string?> Values,
        IReadOnlyList<ClaudeProfile>? Profiles,
        InstalledHarnesses Installed,
        ChromeFacts? Chrome);

    /// <summary>
    /// The keys requested in one GetManyAsync call at load; LoadAsync reads its values out of the
    /// resulting map.
    /// </summary>
    private static readonly string[] _pageKeys =
    [
        ..HarnessAvailability.Keys,
        "terminal.customHarnessName",
        "claudeCode.telemetryEnabled",
        .. AgentCheckRecord.Kinds.Select(SettingsKeys.AgentLastCheck),
        "codex.statusConfirmedAt"
    ];

    [RelayCommand]
    public Task SaveAsync()
    {
        StatusMessage = null;
        return RunGuardedAsync(async () =>
        {
            // The full save throws inside RunGuardedAsync before anything is written when no agent
            // is enabled.
            if (EnabledAgentCount == 0)
                throw new InvalidOperationException("Keep at least one agent enabled.");
            using var scope = _scopeFactory.CreateScope();
            var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            // A blank command is stored as empty text; the custom name is trimmed, with null as
            // empty.
            var command = string.IsNullOrWhiteSpace(AgentCommand) ? string.Empty : AgentCommand.Trim();
            var name = CustomHarnessName?.Trim() ?? string.Empty;
            await settings.SetManyAsync(new Dictionary<string, string>
            {
                ["terminal.agentCommand"] = command,
                ["terminal.customHarnessName"] = name
            });
            // The three built-in kinds claude, codex and opencode are written on every save.
            await settings.SetBoolAsync(SettingsKeys.TerminalHarnessEnabled("claude"), ClaudeHarnessEnabled);
            await settings.SetBoolAsync(SettingsKeys.TerminalHarnessEnabled("codex"), CodexHarnessEnabled);
            await settings.SetBoolAsync(SettingsKeys.TerminalHarnessEnabled("opencode"), OpenCodeHarnessEnabled);
            // Derived kinds are written only when they moved from the baseline
            // or need a pin; the rest keep following their install state.
            var current = CurrentValues();
            // Example: baseline antigravity off and current on gives moved = [antigravity], so
            // only that derived flag is written and marked stored; unchanged derived kinds keep
            // following install state unless pinned.
            var moved = DerivedKinds()
                .Where(kind => current.IsOn(kind) != _baseline.IsOn(kind))
                .ToList();
            var pins = DerivedPins(current, moved);
            foreach (var kind in DerivedKinds().Where(kind => moved.Contains(kind) || pins.Contains(kind)))
            {
                await settings.SetBoolAsync(SettingsKeys.TerminalHarnessEnabled(kind), current.IsOn(kind));
                MarkFlagStored(kind);
            }
            // Custom and telemetry are written unconditionally, after the derived kinds.
            await settings.SetBoolAsync(SettingsKeys.TerminalHarnessEnabled("custom"), CustomHarnessEnabled);
            await settings.SetBoolAsync("claudeCode.telemetryEnabled", ClaudeTelemetryEnabled);
            // The draft is reloaded with the values just written, so it matches the new baseline.
            AgentCommandDraft.Load((command, name));
            CaptureBaseline();
            StatusMessage = "Saved.";
        });
    }

    [RelayCommand]
    private void Close() => RequestClose?.Invoke();

    public Action? RequestClose { get; set; }

    /// <summary>
    /// A snapshot of the page as shown now; the command is taken as typed and the custom name
    /// trimmed.
    /// </summary>
    private WorkspaceSnapshot CurrentValues() => new(
        AgentCommand, CustomHarnessName?.Trim() ?? string.Empty,
        ClaudeHarnessEnabled, CodexHarnessEnabled, OpenCodeHarnessEnabled, AntigravityHarnessEnabled,
        CustomHarnessEnabled, ClaudeTelemetryEnabled)
    {
        CatalogOn = _catalogEnabled.Where(pair => pair.Value).Select(pair => pair.Key)
            .ToImmutableHashSet(StringComparer.Ordinal)
    };

    /// <summary>
    /// Also raises CustomAgentCardTitle, since the title follows the baseline name rather than the
    /// text box.
    /// </summary>
    private void CaptureBaseline()
    {
        _baseline = CurrentValues();
        OnPropertyChanged(nameof(HasUnsavedChanges));
        OnPropertyChanged(nameof(CustomAgentCardTitle));
    }
    /// <summary>
    /// A value snapshot compared against the live page; each change makes a with-copy.
    /// </summary>
    private sealed record WorkspaceSnapshot(string AgentCommand, string CustomHarnessName,
        bool Claude, bool Codex, bool OpenCode, bool Antigravity, bool Custom, bool ClaudeTelemetry)
    {
        /// <summary>
        /// Matches the field defaults: command "claude", claude, codex and opencode on, antigravity
        /// and custom off, telemetry on.
        /// </summary>
        public static WorkspaceSnapshot Default { get; } = new("claude", string.Empty, true, true, true, false, false, true);

        /// The catalog kinds whose switch is on.
        public ImmutableHashSet<string> CatalogOn { get; init; }
            = ImmutableHashSet.Create<string>(StringComparer.Ordinal);

        /// <summary>
        /// Any kind that isn't built in reads from CatalogOn, so an unknown kind reads as off.
        /// </summary>
        public bool IsOn(string kind) => kind switch
        {
            "claude" => Claude,
            "codex" => Codex,
            "opencode" => OpenCode,
            "antigravity" => Antigravity,
            "custom" => Custom,
            _ => CatalogOn.Contains(kind)
        };

        /// <summary>
        /// Unlike IsOn, an unknown kind throws here instead of reading as off; catalog kinds are
        /// added to or removed from the set.
        /// </summary>
        public WorkspaceSnapshot WithHarness(string kind, bool value) => kind switch
        {
            "claude" => this with { Claude = value },
            "codex" => this with { Codex = value },
            "opencode" => this with { OpenCode = value },
            "antigravity" => this with { Antigravity = value },
            "custom" => this with { Custom = value },
            _ when AiHarness.IsCatalogKind(kind) =>
                this with { CatalogOn = value ? CatalogOn.Add(kind) : CatalogOn.Remove(kind) },
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Not an agent with an offer switch.")
        };

        /// <summary>
        /// True when any built-in switch or any catalog kind is on.
        /// </summary>
        public bool AnyAgent => Claude || Codex || OpenCode || Antigravity || Custom || !CatalogOn.IsEmpty;

        /// <summary>
        /// Written by hand so the set is compared by content with SetEquals; ImmutableHashSet's own
        /// Equals compares by reference.
        /// </summary>
        public bool Equals(WorkspaceSnapshot? other)
            => other is not null
                && AgentCommand == other.AgentCommand && CustomHarnessName == other.CustomHarnessName
                && Claude == other.Claude && Codex == other.Codex && OpenCode == other.OpenCode
                && Antigravity == other.Antigravity && Custom == other.Custom
                && ClaudeTelemetry == other.ClaudeTelemetry
                && CatalogOn.SetEquals(other.CatalogOn);

        /// <summary>
        /// Folding in the set's count keeps equal snapshots hashing alike, since equal sets have
        /// equal counts.
        /// </summary>
        public override int GetHashCode()
            => HashCode.Combine(AgentCommand, CustomHarnessName, Claude, Codex, OpenCode,
                Antigravity, Custom, ClaudeTelemetry) ^ CatalogOn.Count;
    }

    // Every switch state lives in the baseline so toggling, switching a kind
    // off and on, and a failed save all return to what is truly on disk; each
    // commit updates the baseline too.
    private void AutoSaveHarness(string kind, bool value, Action committed, Action revert)
    {
        // Nothing is written before load, during a suppressed change, or when no coordinator is
        // set; in those cases the switch simply stays moved.
        if (!_loaded || _suppressAutosave || Commits is null) return;
        // The switch has already moved, so a zero count means this change turned off the last
        // agent. It is put back under suppression so the revert doesn't start another save.
        if (EnabledAgentCount == 0)
        {
            HarnessState.ErrorMessage = "Keep at least one agent enabled.";
            _suppressAutosave = true;
            try { revert(); } finally { _suppressAutosave = false; }
            return;
        }
        // The key and flag are captured now; the write itself runs later inside the coordinator.
        var key = SettingsKeys.TerminalHarnessEnabled(kind);
        var flag = value ? "true" : "false";
        AutoSave(HarnessState, SettingsRefresh.AgentOptions, committed, revert,
        async settings =>
        {
            // Checked against the baseline plus this change when the write runs, so it reflects
            // any commits that have landed since the switch moved.
            var after = _baseline.WithHarness(kind, value);
            if (!after.AnyAgent)
                throw new InvalidOperationException("Keep at least one agent enabled.");
            // When the change leaves only derived kinds on, their flags are
            // pinned in the same write as this switch.
            var pins = DerivedPins(after, writing: [kind]);
            // Example: turning claude off while codex, opencode and custom are off and only an
            // unstored antigravity is on gives pins [antigravity], so claude=false and
            // antigravity=true go out in one SetManyAsync.
            if (pins.Count > 0)
            {
                var changes = new Dictionary<string, string>(StringComparer.Ordinal) { [key] = flag };
                foreach (var pin in pins) changes[SettingsKeys.TerminalHarnessEnabled(pin)] = "true";
                await settings.SetManyAsync(changes);
                foreach (var pin in pins) MarkFlagStored(pin);
                MarkFlagStored(kind);
            }
            else
            {
                await settings.SetAsync(key, flag);
                MarkFlagStored(kind);
            }
        });
    }

    /// <summary>
    /// The single-key form, used by the telemetry switch.
    /// </summary>
    private void AutoSave(SettingsSaveState state, string key, string value, SettingsRefresh refresh, Action committed, Action revert)
        => AutoSave(state, refresh, committed, revert,
            settings => settings.SetAsync(key, value));

    /// <summary>
    /// Hands the write to the coordinator, with a fresh scope per attempt. On success the baseline
    /// takes the new value, and revert then sets the switch to it under suppression, which changes
    /// nothing when they already match. On failure, revert puts the switch back to the untouched
    /// baseline.
    /// </summary>
    private void AutoSave(SettingsSaveState state, SettingsRefresh refresh, Action committed, Action revert,
        Func<ISettingsService, Task> write)
    {
        if (!_loaded || _suppressAutosave || Commits is null) return;
        Commits.CommitAsync(state, async () =>
        {
            using var scope = _scopeFactory.CreateScope();
            await write(scope.ServiceProvider.GetRequiredService<ISettingsService>());
        }, refresh, onCommitted: () =>
        {
            committed();
            _suppressAutosave = true;
            try { revert(); } finally { _suppressAutosave = false; }
            OnPropertyChanged(nameof(HasUnsavedChanges));
        }, onFailed: () =>
        {
            _suppressAutosave = true;
            try { revert(); } finally { _suppressAutosave = false; }
        });
    }

    // Persistence for the agent-command group and the baseline fields it commits.
    public Task SaveAgentCommandAsync() => AgentCommandDraft.SaveCommand.ExecuteAsync(null);

    public void DiscardAgentCommand() => AgentCommandDraft.RevertCommand.Execute(null);

    /// <summary>
    /// Persist step for the agent-command draft, called with the trimmed pair.
    /// </summary>
    private async Task PersistAgentCommandAsync((string Command, string CustomName) submitted)
    {
        using var scope = _scopeFactory.CreateScope();
        var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
        await settings.SetManyAsync(new Dictionary<string, string>
        {
            ["terminal.agentCommand"] = submitted.Command,
            ["terminal.customHarnessName"] = submitted.CustomName
        });
        // Re-read what the saved values leave enabled.
        var enabled = await HarnessAvailability.LoadAsync(settings, _installed);
        // Example: with every kind off after the re-read, the custom switch is stored on, so the
        // workspace still has an agent.
        if (!enabled.Any)
        {
            // Nothing would be enabled: the custom command becomes the agent.
            await settings.SetBoolAsync(SettingsKeys.TerminalHarnessEnabled("custom"), true);
            enabled = enabled with { Custom = true };
        }
        else
        {
            // Otherwise the re-read availability is laid over the baseline and checked for pins,
            // with no kind treated as being written.
            var after = _baseline with
            {
                Claude = enabled.Claude, Codex = enabled.Codex, OpenCode = enabled.OpenCode,
                Antigravity = enabled.Antigravity, Custom = enabled.Custom,
                CatalogOn = enabled.Catalog.Where(pair => pair.Value).Select(pair => pair.Key)
                    .ToImmutableHashSet(StringComparer.Ordinal)
            };
            var pins = DerivedPins(after);
            if (pins.Count > 0)
            {
                await settings.SetManyAsync(pins.ToDictionary(SettingsKeys.TerminalHarnessEnabled, _ => "true", StringComparer.Ordinal));
                foreach (var pin in pins) MarkFlagStored(pin);
            }
        }
        // Handed to OnAgentCommandCommitted, which applies it to the baseline and to the custom
        // switch.
        _customAfterSave = enabled.Custom;
    }

    /// Follows antigravity's install state while its switch has never been
    /// stored and the person has not changed it.
    internal void FollowAntigravityInstall(AgentInstallState state)
    {
        // Stops before load, once the flag is stored, or for an unknown probe result.
        if (!_loaded || _antigravityFlagStored || state == AgentInstallState.Unknown)
            return;
        // The install state is recorded even when the switch isn't moved.
        _installed = _installed with { Antigravity = state };
        var installed = state == AgentInstallState.Installed;
        // The switch follows only when it differs from the install state, the person hasn't moved
        // it away from the baseline, and no harness save is in flight.
        if (installed == AntigravityHarnessEnabled
            || AntigravityHarnessEnabled != _baseline.Antigravity
            || HarnessState.IsSaving)
            return;
        // An uninstall never turns off the last enabled agent.
        if (!installed && EnabledAgentCount <= 1)
            return;
        // The baseline moves first so HasUnsavedChanges stays false, then the switch is set with
        // autosave suppressed. Example: switch and baseline off and the probe reports Installed:
        // both become on and nothing is written.
        _baseline = _baseline with { Antigravity = installed };
        _suppressAutosave = true;
        try { AntigravityHarnessEnabled = installed; }
        finally { _suppressAutosave = false; }
        OnPropertyChanged(nameof(HasUnsavedChanges));
    }

    /// The catalog twin of FollowAntigravityInstall.
    internal void FollowCatalogInstall(string kind, AgentInstallState state)
    {
        // The same guards as the antigravity version; kinds outside the catalog map are also
        // ignored.
        if (!_loaded || !_catalogEnabled.TryGetValue(kind, out var current)
            || IsFlagStored(kind) || state == AgentInstallState.Unknown)
            return;
        // The catalog map is copied with the new entry rather than written in place.
        _installed = _installed with
        {
            Catalog = new Dictionary<string, AgentInstallState>(_installed.Catalog, StringComparer.Ordinal)
            {
                [kind] = state
            }
        };
        var installed = state == AgentInstallState.Installed;
        if (installed == current || current != _baseline.IsOn(kind) || HarnessState.IsSaving)
            return;
        if (!installed && EnabledAgentCount <= 1)
            return;
        _baseline = _baseline.WithHarness(kind, installed);
        // ApplyCatalogEnabled doesn't autosave, so no suppression is needed here.
        ApplyCatalogEnabled(kind, installed);
    }

    /// <summary>
    /// Moves the baseline's text and custom switch together, then sets the custom switch with
    /// autosave suppressed so the value already stored by the persist step isn't written again.
    /// </summary>
    private void OnAgentCommandCommitted((string Command, string CustomName) saved)
    {
        _baseline = _baseline with
        {
            AgentCommand = saved.Command,
            CustomHarnessName = saved.CustomName,
            Custom = _customAfterSave
        };
        _suppressAutosave = true;
        try { CustomHarnessEnabled = _customAfterSave; }
        finally { _suppressAutosave = false; }
        OnPropertyChanged(nameof(HasPendingTextChanges));
        OnPropertyChanged(nameof(HasUnsavedChanges));
        OnPropertyChanged(nameof(CustomAgentCardTitle));
    }

    /// <summary>
    /// With a coordinator, profile operations report through ProfileState and ask for agent
    /// options, profiles and status to refresh; without one they run through RunGuardedAsync.
    /// </summary>
    private async Task RunProfileOperationAsync(Func<Task> operation)
    {
        if (Commits is not null)
            await Commits.CommitAsync(ProfileState, operation,
                SettingsRefresh.AgentOptions | SettingsRefresh.ClaudeProfiles | SettingsRefresh.AgentStatus);
        else
            await RunGuardedAsync(operation);
    }

    partial void OnAgentCommandChanged(string value)
        => OnPropertyChanged(nameof(HasPendingTextChanges));

    partial void OnCustomHarnessNameChanged(string value)
        => OnPropertyChanged(nameof(HasPendingTextChanges));

    /// <summary>
    /// Each built-in switch hook passes a commit that copies the new value into the baseline and a
    /// revert that sets the switch back from it.
    /// </summary>
    partial void OnClaudeHarnessEnabledChanged(bool value)
        => AutoSaveHarness("claude", value,
            committed: () => _baseline = _baseline with { Claude = value },
            revert: () => ClaudeHarnessEnabled = _baseline.Claude);

    partial void OnCodexHarnessEnabledChanged(bool value)
        => AutoSaveHarness("codex", value,
            committed: () => _baseline = _baseline with { Codex = value },
            revert: () => CodexHarnessEnabled = _baseline.Codex);

    partial void OnOpenCodeHarnessEnabledChanged(bool value)
        => AutoSaveHarness("opencode", value,
            committed: () => _baseline = _baseline with { OpenCode = value },
            revert: () => OpenCodeHarnessEnabled = _baseline.OpenCode);

    partial void OnAntigravityHarnessEnabledChanged(bool value)
        => AutoSaveHarness("antigravity", value,
            committed: () => _baseline = _baseline with { Antigravity = value },
            revert: () => AntigravityHarnessEnabled = _baseline.Antigravity);

    partial void OnCustomHarnessEnabledChanged(bool value)
        => AutoSaveHarness("custom", value,
            committed: () => _baseline = _baseline with { Custom = value },
            revert: () => CustomHarnessEnabled = _baseline.Custom);

    /// <summary>
    /// Telemetry autosaves through its own save state and refresh flag, writing "true" or "false".
    /// </summary>
    partial void OnClaudeTelemetryEnabledChanged(bool value)
        => AutoSave(TelemetryState, "claudeCode.telemetryEnabled", value ? "true" : "false",
            SettingsRefresh.ClaudeTelemetry,
            () => _baseline = _baseline with { ClaudeTelemetry = value },
            () => ClaudeTelemetryEnabled = _baseline.ClaudeTelemetry);

    partial void OnNewClaudeProfileNameChanged(string value)
        => OnPropertyChanged(nameof(HasPendingTextChanges));

    /// The kinds whose availability follows their install state until a flag
    /// is stored: antigravity and every catalog entry.
    private static IEnumerable<string> DerivedKinds()
        => AiHarness.CatalogOptions.Select(option => option.Kind).Prepend("antigravity");

    /// <summary>
    /// Antigravity uses its own flag; every other kind, built-in ones included, is looked up in the
    /// catalog set, so built-ins read as not stored.
    /// </summary>
    private bool IsFlagStored(string kind) => kind switch
    {
        "antigravity" => _antigravityFlagStored,
        _ => _catalogFlagStored.Contains(kind)
    };

    /// <summary>
    /// Kinds that are neither antigravity nor catalog kinds are ignored, so marking a built-in kind
    /// has no effect.
    /// </summary>
    private void MarkFlagStored(string kind)
    {
        if (kind == "antigravity") _antigravityFlagStored = true;
        else if (AiHarness.IsCatalogKind(kind)) _catalogFlagStored = _catalogFlagStored.Add(kind);
    }

    /// <summary>
    /// Example: claude, codex, opencode and custom off, with antigravity and one catalog kind on
    /// and neither stored: both are returned. If antigravity's flag were stored, or antigravity
    /// were in writing, the result would be empty.
    /// </summary>
    private IReadOnlyList<string> DerivedPins(WorkspaceSnapshot after,
        IReadOnlyCollection<string>? writing = null)
    {
        // Only a setup where nothing but derived kinds is on needs pins.
        if (after.Claude || after.Codex || after.OpenCode || after.Custom)
            return [];
        // When none of the derived kinds that are on has a stored flag, or one
        // being written now, all of them are pinned on.
        var on = DerivedKinds().Where(after.IsOn).ToList();
        return !on.Any(kind => IsFlagStored(kind)
                || (writing is not null && writing.Contains(kind)))
            ? on
            : [];
    }
}
