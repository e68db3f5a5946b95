/*
 * Backs the settings window: it builds one child view model per settings area, hands all of them
 * the shared Commits coordinator, and loads each pane's children on demand, reusing in-flight and
 * successful loads and retrying failed ones. Pane changes, whether from the Is*Selected toggles or
 * from search results, clear the search and start loading, but only after
 * EnsureSelectedPaneLoadedAsync has marked the window opened. When a commit fails, the failing
 * save state is mapped back to a search entry so the failing control can be found again. Closing
 * waits for queued commits, stays open if a new failure appears, and asks before discarding
 * unsaved text; sign-in and problem-report requests are kept only if closing succeeds.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.App.Services;
using Zensavex.Domain.ValueObjects;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.ObjectModel;

namespace Zensavex.App.ViewModels;

public partial class SettingsViewModel : ViewModelBase, IClosableViewModel
{
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Holds each child's current or last load task, keyed by child, so a child shared by several
    /// panes (Workspaces, Advanced) loads once. RefreshAfterCommitAsync also uses its keys to
    /// refresh only children that have been loaded.
    /// </summary>
    private readonly Dictionary<ViewModelBase, Task> _loads = [];
    /// <summary>
    /// Children whose latest load has not ended with a null ErrorMessage. A child is added before
    /// its load starts, so a load that throws also leaves it marked and eligible for a retry.
    /// </summary>
    private readonly HashSet<ViewModelBase> _failedLoads = [];
    /// <summary>
    /// Filled by RegisterFailureLocations; the Commits.Failed handler looks up the failing state
    /// here before it falls back to a guessed anchor.
    /// </summary>
    private readonly Dictionary<SettingsSaveState, SettingsSearchEntry> _failureLocations = new();
    /// <summary>
    /// Set by EnsureSelectedPaneLoadedAsync; until then OnSelectedPaneChanged does not start any
    /// loads.
    /// </summary>
    private bool _opened;
    /// <summary>
    /// Set once closing succeeds; afterwards TryCloseAsync returns true at once and pane changes no
    /// longer load.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Keeps RevealOnOpen from being revealed again if EnsureSelectedPaneLoadedAsync runs more than
    /// once.
    /// </summary>
    private bool _revealedOnOpen;

    /// <summary>
    /// Every Is*Selected flag is notified on each change so bound toggles stay in step;
    /// OnSelectedPaneChanged then starts loading the new pane.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(IsGeneralSelected),
        nameof(IsNotificationsSelected),
        nameof(IsAgentsSelected),
        nameof(IsWorkspacesSelected),
        nameof(IsGitSelected),
        nameof(IsTaskAutomationSelected),
        nameof(IsIntegrationsSelected))]
    private SettingsPane selectedPane;

    [ObservableProperty] private bool isPaneLoading;
    [ObservableProperty] private bool isClosing;
    /// <summary>
    /// Points at the setting whose commit last failed; the handler on Commits.PropertyChanged
    /// clears it once the coordinator's ErrorMessage returns to null.
    /// </summary>
    [ObservableProperty] private SettingsSearchEntry? failedSetting;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSearching), nameof(HasNoSearchResults))] private string searchQuery = string.Empty;

    public SettingsCommitCoordinator Commits { get; } = new();
    public ObservableCollection<SettingsSearchEntry> SearchResults { get; } = [];

    public GeneralSettingsViewModel General { get; }

    /// <summary>
    /// Notifications, Health, Advanced and Diagnostics belong to General and are only passed
    /// through here, so all of them share General's instances.
    /// </summary>
    public NotificationSettingsViewModel Notifications => General.Notifications;

    public HealthSettingsViewModel Health => General.Health;

    public ExperimentalSettingsViewModel Advanced => General.Advanced;

    public DiagnosticsSettingsViewModel Diagnostics => General.Diagnostics;

    public GitSettingsViewModel Git { get; }

    public IntegrationsSettingsViewModel Integrations { get; }

    public TaskAutomationSettingsViewModel TaskAutomation { get; }

    public WorkspacesSettingsViewModel Workspaces { get; }

    public StatusIntegrationsSettingsViewModel StatusIntegrations { get; }

    public AgentsSettingsViewModel Agents { get; }

    public WorkspacePreferencesSettingsViewModel WorkspacePreferences { get; }

    public bool IsSearching => !string.IsNullOrWhiteSpace(SearchQuery);
    public bool HasNoSearchResults => IsSearching && SearchResults.Count == 0;

    public bool IsExperimentalEnabled => BuildInfo.ExperimentalFeaturesEnabled;

    public Action? RequestClose { get; set; }

    /// <summary>
    /// Called last by RefreshAfterCommitAsync with the same refresh flags, after the loaded
    /// children here have been refreshed.
    /// </summary>
    public Func<SettingsRefresh, Task>? ApplyChangesAsync { get; set; }
    /// <summary>
    /// Raised with a search-catalog anchor name when a search result or the RevealOnOpen target
    /// should be revealed.
    /// </summary>
    public event Action<string>? RevealRequested;

    /// <summary>Claude profile whose login should begin once settings close.</summary>
    public ClaudeProfile? PendingClaudeLogin { get; private set; }

    /// <summary>Whether a problem report should begin once settings close.</summary>
    public bool PendingReportProblem { get; private set; }

    /// <summary>An anchor to reveal once the selected pane has loaded.</summary>
    public string? RevealOnOpen { get; init; }

    /// <summary>
    /// Setting false does nothing; a pane stops being selected only when another pane is selected.
    /// </summary>
    public bool IsGeneralSelected
    {
        get => SelectedPane == SettingsPane.General;
        set { if (value) Navigate(SettingsPane.General); }
    }

    public bool IsNotificationsSelected
    {
        get => SelectedPane == SettingsPane.Notifications;
        set { if (value) Navigate(SettingsPane.Notifications); }
    }

    public bool IsAgentsSelected
    {
        get => SelectedPane == SettingsPane.Agents;
        set { if (value) Navigate(SettingsPane.Agents); }
    }

    public bool IsWorkspacesSelected
    {
        get => SelectedPane == SettingsPane.Workspaces;
        set { if (value) Navigate(SettingsPane.Workspaces); }
    }

    public bool IsGitSelected
    {
        get => SelectedPane == SettingsPane.Git;
        set { if (value) Navigate(SettingsPane.Git); }
    }

    public bool IsTaskAutomationSelected
    {
        get => SelectedPane == SettingsPane.TaskAutomation;
        set { if (value) Navigate(SettingsPane.TaskAutomation); }
    }

    public bool IsIntegrationsSelected
    {
        get => SelectedPane == SettingsPane.Integrations;
        set { if (value) Navigate(SettingsPane.Integrations); }
    }

    /// <summary>
    /// The repository arguments go only to the Git child. Agents and WorkspacePreferences are built
    /// from existing children rather than the scope factory, so they share state with the
    /// Workspaces and Advanced panes.
    /// </summary>
    public SettingsViewModel(
        IServiceScopeFactory scopeFactory,
        string? repoPath = null,
        Guid? repositoryId = null,
        string? repoDisplayName = null)
    {
        _scopeFactory = scopeFactory;
        General = new(scopeFactory);
        Git = new(scopeFactory, repoPath, repositoryId, repoDisplayName);
        Integrations = new(scopeFactory);
        TaskAutomation = new(scopeFactory);
        Workspaces = new(scopeFactory);
        StatusIntegrations = new(scopeFactory);
        Agents = new(Workspaces, StatusIntegrations);
        WorkspacePreferences = new(Workspaces, Advanced);
        General.Editor.Commits = Commits;
        Notifications.Commits = Commits;
        General.Tips.Commits = Commits;
        Health.Commits = Commits;
        Advanced.Commits = Commits;
        Diagnostics.Commits = Commits;
        Git.Commits = Commits;
        Workspaces.Commits = Commits;
        TaskAutomation.Commits = Commits;
        Integrations.Commits = Commits;
        StatusIntegrations.Commits = Commits;
        StatusIntegrations.ClaudeCode.Commits = Commits;
        StatusIntegrations.Codex.Commits = Commits;
        StatusIntegrations.OpenCode.Commits = Commits;
        // Copies Advanced.ShowAutomation onto Integrations each time that property changes.
        Advanced.PropertyChanged += (_, change) =>
        {
            if (change.PropertyName == nameof(ExperimentalSettingsViewModel.ShowAutomation))
                Integrations.ShowAutomation = Advanced.ShowAutomation;
        };
        // Hands the coordinator this view model's refresh step, so loaded children are refreshed
        // after commits before the outer ApplyChangesAsync runs.
        Commits.ApplyChangesAsync = RefreshAfterCommitAsync;
        // Both requests are routed through TryCloseAsync, so they take effect only if the window
        // actually closes.
        Workspaces.RequestClaudeLoginAsync = SignInAsync;
        Diagnostics.RequestReportProblemAsync = ReportProblemAsync;
        RegisterFailureLocations();
        Commits.Failed += state =>
        {
            // The setting survives in the failure banner; search only obscures its control.
            SearchQuery = string.Empty;
            // A non-null result means the failing state belongs to a Git configuration entry and
            // carries the scope that entry was saved in.
            var uncommittedRunningChangeScope = Git.Configuration.EntrySaveScope(state);
            var credentialFailure = Git.Credentials.HttpsRemotes.Any(row => row.SaveState == state);
            // Fallback anchor for states not in _failureLocations: an HTTPS remote row leads to
            // GitAuthenticationSection, a Git configuration entry to GitAdvancedSection, an inbox
            // filter row to InboxFiltersSection, and anything else to TaskStatusSection.
            var targetAnchor = credentialFailure ? "GitAuthenticationSection" : uncommittedRunningChangeScope is not null ? "GitAdvancedSection" : TaskAutomation.InboxFilterRows.Any(row => row.SaveState == state) ? "InboxFiltersSection" : "TaskStatusSection";
            // A registered location wins over the fallback anchor; FailedSetting may still end up
            // null if the anchor is not in the catalog.
            FailedSetting = _failureLocations.GetValueOrDefault(state) ?? SettingsSearchCatalog.Entries.FirstOrDefault(e => e.Anchor == targetAnchor);
            // Copies the scope into the entry, so opening the failed setting through
            // OpenSearchResultAsync switches Git configuration to the same scope.
            if (FailedSetting is { } failed && uncommittedRunningChangeScope is not null) FailedSetting = failed with { GitGlobalScope = uncommittedRunningChangeScope.Value };
        };
        Commits.PropertyChanged += (_, change) => { if (change.PropertyName == nameof(SettingsCommitCoordinator.ErrorMessage) && Commits.ErrorMessage is null) FailedSetting = null; };
    }

    private void RegisterFailureLocations()
    {
        Register("EditorSetting", General.Editor.EditorState);
        Register("TipsSetting", General.Tips.SaveState);
        Register("BreakRemindersSection", Health.EnabledState, Health.NotifyState, Health.DurationsState);
        Register("ExperimentsSection", Advanced.CoauthorsState, Advanced.AutomationState);
        Register("CrashReportOfferSetting", Diagnostics.OfferState);
        Register("InboxNotificationsSection", Notifications.SoundState, Notifications.DesktopState, Notifications.BadgeState);
        Register("ClaudeAgentSection", Workspaces.HarnessState, StatusIntegrations.ClaudeCode.ActionState);
        Register("CodexAgentSection", StatusIntegrations.Codex.ActionState);
        Register("OpenCodeAgentSection", StatusIntegrations.OpenCode.ActionState);
        Register("ClaudeUsageSetting", Workspaces.TelemetryState);
        Register("ClaudeProfilesSection", Workspaces.ProfileState);
        Register("CustomAgentSection", Workspaces.AgentCommandState);
        Register("AgentStatusSection", StatusIntegrations.ActionState);
        Register("WorkspaceCreationSection", Advanced.UpdateBaseState);
        Register("WorkspaceShellSetting", Workspaces.ShellState);
        Register("WorkspaceCleanupSection", Workspaces.CleanupState, Workspaces.RetentionState);
        Register("FolderSessionLimitsSection", Workspaces.FolderLimitsState);
        Register("GitIdentitySection", Git.Identity.GlobalIdentitySave);
        Register("GitSigningSection", Git.Identity.GlobalSigningSave, Git.Identity.GlobalSigningFormatSave, Git.Identity.GlobalSigningKeySave);
        Register("GitLocalIdentitySection", Git.Identity.LocalIdentitySave);
        Register("GitLocalSigningSection", Git.Identity.LocalSigningSave, Git.Identity.LocalSigningFormatSave, Git.Identity.LocalSigningKeySave);
        Register("PullStrategySetting", Git.Configuration.PullStrategySave);
        Register("LineEndingsSetting", Git.Configuration.LineEndingsSave);
        Register("GitCredentialHelperSetting", Git.Configuration.HelperSave);
        Register("GitAdvancedSection", Git.Configuration.AdvancedSave);
        Register("GitAuthenticationSection", Git.Credentials.CredentialSave, Git.Credentials.SshSave);
        Register("AccountsSection", Integrations.ActionState);
    }

    /// <summary>
    /// If the anchor is not in the catalog, an entry on the Git pane's Identity tab is made under
    /// that anchor. A state registered twice keeps the entry from the later call.
    /// </summary>
    private void Register(string anchor, params SettingsSaveState[] states)
    {
        var entry = SettingsSearchCatalog.Entries.FirstOrDefault(e => e.Anchor == anchor)
            ?? new(SettingsPane.Git, "Repository settings", "Git › Identity", anchor, string.Empty, GitSettingsTab.Identity);
        foreach (var state in states) _failureLocations[state] = entry;
    }

    /// <summary>
    /// Clearing the search first means the chosen pane is shown instead of the result list.
    /// </summary>
    private void Navigate(SettingsPane pane)
    {
        SearchQuery = string.Empty;
        SelectedPane = pane;
    }

    [RelayCommand]
    private async Task OpenSearchResultAsync(SettingsSearchEntry result)
    {
        // Guards against a null command parameter.
        if (result is null) return;
        SearchQuery = string.Empty;
        SelectedPane = result.Pane;
        // The Git tab and scope are set before the wait for loading, so the pane opens on the tab
        // and scope that hold the anchor.
        if (result.GitTab is { } gitTab) Git.SelectedTab = gitTab;
        if (result.GitGlobalScope is { } globalScope) Git.Configuration.UseGlobalScope = globalScope;
        // Setting SelectedPane may already have started a load through OnSelectedPaneChanged;
        // LoadOnceAsync lets this call reuse those tasks. This call still loads the pane if the
        // window is not yet marked opened.
        await ShowPaneAsync(result.Pane);
        // The user may switch panes or start a new search while the pane loads;
        // only reveal a target that is still visibly selected.
        if (SelectedPane == result.Pane && !IsSearching)
            RevealRequested?.Invoke(result.Anchor);
    }

    [RelayCommand]
    private void ClearSearch() => SearchQuery = string.Empty;

    partial void OnSearchQueryChanged(string value)
    {
        SearchResults.Clear();
        if (IsSearching)
        {
            // Debug-only entries need experimental features, Windows-only entries need Windows,
            // and repository-only entries need a local Git scope. Matches are then ordered by
            // ascending Rank, and ties keep catalog order.
            foreach (var entry in SettingsSearchCatalog.Entries
                .Where(e => (!e.DebugOnly || IsExperimentalEnabled)
                    && (!e.WindowsOnly || OperatingSystem.IsWindows())
                    && (!e.RepositoryOnly || Git.Identity.HasLocalScope)
                    && e.Matches(value))
                .OrderBy(e => e.Rank(value)))
                SearchResults.Add(entry);
        }
        // Raised again here because SearchResults has just been rebuilt and HasNoSearchResults
        // depends on its count.
        OnPropertyChanged(nameof(HasNoSearchResults));
    }

    /// <summary>
    /// Panes load one after another in enum order, and shared children load once. An exception
    /// stops the loop, so later panes are not loaded.
    /// </summary>
    public async Task LoadAllAsync()
    {
        foreach (var pane in Enum.GetValues<SettingsPane>())
        {
            await EnsurePaneLoadedAsync(pane);
        }
    }

    public async Task EnsureSelectedPaneLoadedAsync()
    {
        // Marked before loading so later pane switches start their own loads. The pane is captured
        // so the reveal is skipped if the user has moved to another pane or started a search while
        // it loaded.
        _opened = true;
        var pane = SelectedPane;
        await ShowPaneAsync(pane);
        if (RevealOnOpen is { } anchor && !_revealedOnOpen && SelectedPane == pane && !IsSearching)
        {
            _revealedOnOpen = true;
            RevealRequested?.Invoke(anchor);
        }
    }

    /// <summary>Loads a pane's content without adding its own busy indicator or
    /// error line.</summary>
    public async Task EnsurePaneLoadedAsync(SettingsPane pane)
    {
        // Panes share children: Agents and Workspaces both load Workspaces, and General and
        // Workspaces both load Advanced; the second request reuses the first task. Loads are
        // awaited in order, so a throw skips the rest of that pane.
        switch (pane)
        {
            case SettingsPane.General:
                await LoadOnceAsync(General.Editor, General.Editor.LoadAsync);
                await LoadOnceAsync(General.Tips, General.Tips.LoadAsync);
                await LoadOnceAsync(Health, Health.LoadAsync);
                await LoadOnceAsync(Advanced, Advanced.LoadAsync);
                await LoadOnceAsync(Diagnostics, Diagnostics.LoadAsync);
                // General shows the first non-null child error, in the order the children are
                // loaded.
                General.ErrorMessage = General.Editor.ErrorMessage ?? General.Tips.ErrorMessage ?? Health.ErrorMessage ?? Advanced.ErrorMessage ?? Diagnostics.ErrorMessage;
                break;
            case SettingsPane.Notifications:
                await LoadOnceAsync(Notifications, Notifications.LoadAsync);
                break;
            case SettingsPane.Agents:
                await LoadOnceAsync(Workspaces, Workspaces.LoadAsync);
                await LoadOnceAsync(StatusIntegrations, StatusIntegrations.LoadAsync);
                break;
            case SettingsPane.Workspaces:
                await LoadOnceAsync(Workspaces, Workspaces.LoadAsync);
                await LoadOnceAsync(Advanced, Advanced.LoadAsync);
                break;
            case SettingsPane.Git:
                await LoadOnceAsync(Git, Git.LoadAsync);
                break;
            case SettingsPane.TaskAutomation:
                await LoadOnceAsync(TaskAutomation, TaskAutomation.LoadAsync);
                break;
            case SettingsPane.Integrations:
                await LoadOnceAsync(Integrations, () => Integrations.LoadAsync());
                break;
        }
    }

    /// <summary>
    /// Trace: the first call creates the task; a call while it runs gets the same task; after
    /// success the completed task is returned; after a failure a new load replaces the entry.
    /// </summary>
    private Task LoadOnceAsync(ViewModelBase child, Func<Task> load)
    {
        if (_loads.TryGetValue(child, out var existing))
        {
            // A still-running or successful pane remains single-flight, while a
            // failed one is loaded again. Otherwise an injected store error
            // becomes sticky for the life of the settings window.
            if (!existing.IsCompleted || !_failedLoads.Contains(child))
                return existing;
        }
        return _loads[child] = LoadIndependentlyAsync();

        async Task LoadIndependentlyAsync()
        {
            // Marked before loading: if load throws, the removal never runs and the child stays
            // retryable.
            _failedLoads.Add(child);
            await load();
            if (child.ErrorMessage is null)
                _failedLoads.Remove(child);
        }
    }

    /// <summary>
    /// Ignored before opening and after closing. The task is not awaited because ShowPaneAsync
    /// catches its own exceptions.
    /// </summary>
    partial void OnSelectedPaneChanged(SettingsPane value)
    {
        if (!_opened || _closed)
            return;
        _ = ShowPaneAsync(value);
    }

    /// <summary>
    /// Clears the previous pane's error before loading; an exception message is passed through
    /// GitUrlSecurity.RedactText before it is shown.
    /// </summary>
    private async Task ShowPaneAsync(SettingsPane pane)
    {
        IsPaneLoading = true;
        ErrorMessage = null;
        try
        {
            await EnsurePaneLoadedAsync(pane);
        }
        catch (Exception ex)
        {
            ErrorMessage = GitUrlSecurity.RedactText(ex.Message);
        }
        finally
        {
            // A fast page switch must not make the newly selected pane look idle.
            if (SelectedPane == pane)
                IsPaneLoading = false;
        }
    }

    private async Task RefreshAfterCommitAsync(SettingsRefresh changes)
    {
        // Children that have never been loaded are skipped because they have nothing to refresh. A
        // ClaudeCode reload error is rethrown so this refresh step fails instead of passing
        // silently.
        if (changes.HasFlag(SettingsRefresh.Accounts) && _loads.ContainsKey(TaskAutomation))
            await TaskAutomation.ReconcileAccountsAsync();
        if (changes.HasFlag(SettingsRefresh.ClaudeProfiles) && _loads.ContainsKey(StatusIntegrations))
        {
            await StatusIntegrations.ClaudeCode.LoadAsync();
            if (StatusIntegrations.ClaudeCode.ErrorMessage is { } failure)
                throw new InvalidOperationException(failure);
        }
        if (ApplyChangesAsync is not null) await ApplyChangesAsync(changes);
    }

    /// <summary>
    /// Only these six children are checked for unsaved text; the others do not count toward the
    /// discard prompt.
    /// </summary>
    public bool HasPendingTextChanges => General.Editor.HasPendingTextChanges
        || Health.HasPendingTextChanges
        || Workspaces.HasPendingTextChanges
        || Git.HasPendingTextChanges
        || TaskAutomation.HasPendingTextChanges
        || Integrations.HasPendingTextChanges;

    [RelayCommand]
    private async Task CloseAsync()
    {
        await TryCloseAsync();
    }

    /// <summary>Closes settings without discarding user text. If text is still
    /// being edited, ask before dismissing rather than saving a partial value.</summary>
    public async Task<bool> TryCloseAsync()
    {
        if (_closed)
            return true;
        // A second close request during closing returns false rather than waiting for the first.
        if (IsClosing)
            return false;

        IsClosing = true;
        try
        {
            // Compares the failure count before and after draining; if a queued commit fails, the
            // window stays open so its failure banner remains visible.
            var failureVersion = Commits.FailureVersion;
            await Commits.DrainAsync();
            if (Commits.FailureVersion != failureVersion)
                return false;
            if (HasPendingTextChanges)
            {
                // The dialog service comes from a short-lived scope that is disposed once the
                // dialog is answered.
                using var scope = _scopeFactory.CreateScope();
                var dialog = scope.ServiceProvider.GetRequiredService<IDialogService>();
                if (!await dialog.ShowDialogAsync<bool>(new ConfirmDialogViewModel
                {
                    WindowTitle = "Unsaved settings",
                    Heading = "Discard unsaved text?",
                    Message = "Your saved settings are already applied. Some forms still contain unsaved changes.",
                    CancelLabel = "Keep editing",
                    ConfirmLabel = "Discard unsaved text",
                    ConfirmOnEnter = false,
                }))
                {
                    return false;
                }
            }

            // Set before RequestClose so calls made while closing see the window as closed.
            _closed = true;
            RequestClose?.Invoke();
            return true;
        }
        catch (Exception ex)
        {
            // Errors from draining or the dialog are shown redacted, and the window stays open.
            ErrorMessage = GitUrlSecurity.RedactText(ex.Message);
            return false;
        }
        finally
        {
            IsClosing = false;
        }
    }

    private async Task SignInAsync(ClaudeProfile profile)
    {
        // The login begins only once settings have closed.
        PendingClaudeLogin = profile;
        // The pending login is set before closing so it is already there when RequestClose runs,
        // and it is cleared if closing is refused.
        if (!await TryCloseAsync())
            PendingClaudeLogin = null;
    }

    private async Task ReportProblemAsync()
    {
        PendingReportProblem = true;
        // Same pattern as SignInAsync: the flag is set before closing and reset if the window
        // stays open.
        if (!await TryCloseAsync()) PendingReportProblem = false;
    }
}
