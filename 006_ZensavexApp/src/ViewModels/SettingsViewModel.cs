using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Zensavex.Application.Dto;
using Zensavex.App.Services;
using Zensavex.App.ViewModels;
using Zensavex.Domain.Enums;
using Zensavex.Domain.ValueObjects;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>Drives Settings: category-first editing (save on change, no window-wide validation, explicit failure handling), deferring sign-in, problem reports, updates and the setup wizard until the window has closed.</summary>
public partial class SettingsViewModel : ViewModelBase, IClosableViewModel
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly Dictionary<ViewModelBase, Task> _loads = [];
    private readonly HashSet<ViewModelBase> _failedLoads = [];
    private readonly Dictionary<SettingsSaveState, SettingsSearchEntry> _failureLocations = [];
    private readonly Dictionary<SettingsPane, Task> _paneLoads = [];
    private bool _opened;
    private bool _closed;
    private bool _revealedOnOpen;
    private Task? _attentionLoad;

    public SettingsViewModel(
        IServiceScopeFactory scopeFactory,
        string? repoPath = null,
        Guid? repositoryId = null,
        string? repoDisplayName = null)
    {
        _scopeFactory = scopeFactory;
        General = new(scopeFactory);
        About = new(scopeFactory);
        Git = new(scopeFactory, repoPath, repositoryId, repoDisplayName);
        Integrations = new(scopeFactory, null);
        Account = new(scopeFactory);
        Automation = new(scopeFactory, Account);
        Workspaces = new(scopeFactory);
        StatusIntegrations = new(scopeFactory);
        Agents = new(Workspaces, StatusIntegrations);
        WorkspacePreferences = new(scopeFactory, Advanced);
        Nav = new(AboutNavName);
        Attention = new(Agents, Integrations);
        // Only the two accessible-name changes re-apply nav attention, one refresh per visible
        // change instead of one per property.
        Attention.PropertyChanged += (_, change) =>
        {
            if (change.PropertyName is nameof(SettingsNavAttention.AgentsAccessibleName) or nameof(SettingsNavAttention.AccountsAccessibleName))
            {
                ApplyAttention();
            }
        };

        General.Editor.Commits = Commits;
        Notifications.Commits = Commits;
        Notifications.Health = Health;
        General.Tips.Commits = Commits;
        Health.Commits = Commits;
        Advanced.Commits = Commits;
        Diagnostics.Commits = Commits;
        Git.Commits = Commits;
        Workspaces.Commits = Commits;
        WorkspacePreferences.Commits = Commits;
        Integrations.Commits = Commits;
        Automation.Commits = Commits;
        Account.Commits = Commits;
        StatusIntegrations.Commits = Commits;
        StatusIntegrations.ClaudeCode.Commits = Commits;
        StatusIntegrations.Codex.Commits = Commits;
        StatusIntegrations.OpenCode.Commits = Commits;

        Automation.PropertyChanged += (_, change) =>
        {
            if (change.PropertyName == nameof(AutomationSettingsViewModel.IsVisible))
            {
                OnAutomationSectionShownChanged();
            }
        };
        Notifications.Navigate = OpenLink;
        Automation.Navigate = OpenLink;
        Account.Navigate = OpenLink;
        Account.PropertyChanged += (_, change) =>
        {
            if (change.PropertyName == nameof(ZensavexAccountSettingsViewModel.HeaderAccessibleName))
            {
                ApplyAccountHeader();
            }
        };
        WorkspacePreferences.OpenPane = Navigate;
        Health.OpenPane = Navigate;
        Integrations.EscapeHandlers = EscapeHandlers;
        Workspaces.EscapeHandlers = EscapeHandlers;
        // Integrations counts as shown only when its pane is selected and no search hides it.
        Integrations.IsPaneShown = () => SelectedPane == SettingsPane.Integrations && !IsSearching;
        // While searching, no pane is shown, so no pane's Escape handler receives the key.
        EscapeHandlers.ShownPane = () => IsSearching ? null : SelectedPane;

        Commits.ApplyChangesAsync = RefreshAfterCommitAsync;
        Workspaces.RequestClaudeLoginAsync = SignInAsync;
        Diagnostics.RequestReportProblemAsync = ReportProblemAsync;
        General.Tips.RequestGettingStartedAsync = OpenGettingStartedAfterCloseAsync;
        About.RequestDownloadAndRestart = version => DownloadUpdateAsync(version);

        RegisterFailureLocations();
        Commits.Failed += state =>
        {
            // A failed save clears the search so the pane holding the failed setting becomes
            // visible.
            SearchQuery = string.Empty;
            FailedSetting = FailureLocationOf(state);
        };
        Commits.PropertyChanged += (_, change) =>
        {
            // Clearing the commit error also clears the highlighted failed setting; a new error
            // message leaves it in place.
            if (change.PropertyName == nameof(SettingsCommitCoordinator.ErrorMessage) && Commits.ErrorMessage is null)
            {
                FailedSetting = null;
            }
        };
    }

    public GeneralSettingsViewModel General { get; }
    public NotificationSettingsViewModel Notifications => General.Notifications;
    public HealthSettingsViewModel Health => General.Health;
    public ExperimentalSettingsViewModel Advanced => General.Advanced;
    public AboutSettingsViewModel About { get; }
    public DiagnosticsSettingsViewModel Diagnostics => About.Diagnostics;
    public GitSettingsViewModel Git { get; }
    public IntegrationsSettingsViewModel Integrations { get; }
    public AutomationSettingsViewModel Automation { get; }
    public ZensavexAccountSettingsViewModel Account { get; }
    public TaskAutomationSettingsViewModel TaskAutomation => Integrations.TaskAutomation;
    public WorkspacesSettingsViewModel Workspaces { get; }
    public StatusIntegrationsSettingsViewModel StatusIntegrations { get; }
    public AgentsSettingsViewModel Agents { get; }
    public WorkspacePreferencesSettingsViewModel WorkspacePreferences { get; }
    public SettingsCommitCoordinator Commits { get; } = new();
    public string NavVersion { get; } = ShortVersion(BuildInfo.Version);
    public string FullVersion { get; } = BuildInfo.Version;
    public bool IsSearching => !string.IsNullOrWhiteSpace(SearchQuery);
    public SettingsNavAttention Attention { get; }
    [ObservableProperty] private bool isClosing;
    [ObservableProperty] private SettingsSearchEntry? failedSetting;
    public SettingsEscapeHandlers EscapeHandlers { get; } = new();
    public Action? RequestClose { get; set; }
    public Func<SettingsRefresh, Task>? ApplyChangesAsync { get; set; }
    public event Action<string>? RevealRequested;
    /// <summary>Prefix of the reveal anchor that targets one account row; when that row cannot be prepared, the Accounts section anchor is revealed instead.</summary>
    public const string AccountRevealPrefix = "account:";
    internal const string ZensavexAccountSignInTarget = "ZensavexAccountSignInButton";
    internal const string ZensavexAccountAddressTarget = "ZensavexAccountAddressBox";
    internal const string ZensavexWebhooksKeyRepairTarget = "ZensavexWebhooksKeyRepairButton";
    internal const string ZensavexAccountSectionAnchor = "ZensavexAccountSection";
    internal const string ZensavexAccountCardTarget = "ZensavexAccountIdentity";

    public ClaudeProfile? PendingClaudeLogin { get; private set; }
    public bool PendingReportProblem { get; private set; }
    public string? PendingUpdateDownload { get; private set; }

    public bool PendingSetupWizard { get; private set; }

    /// <summary>Anchor name to reveal once when this window first opens, provided its pane is still selected and no search is active.</summary>
    public string? RevealOnOpen { get; init; }

    public bool IsAutomationSectionShown => Automation.IsVisible;

    /// <summary>Whether Settings offers the Zensavex account section at all: only when an account service is available.</summary>
    public bool IsAccountSectionShown => Account.HasService;

    /// <summary>The About destination's name, carrying the full release version.</summary>
    public string AboutNavName => $"About Zensavex, version {FullVersion}";

    public bool IsVersionShortened => !string.Equals(NavVersion, FullVersion, StringComparison.Ordinal);

    /// <summary>Destination ready for keyboard selection and utility-row activation: its own load has completed, independent of sibling panes.</summary>
    public bool IsPaneReady(SettingsPane pane) => _paneLoads.TryGetValue(pane, out Task? load) && load.IsCompleted;
    public bool IsSelectedPaneReady => IsPaneReady(SelectedPane);
    public bool IsAgentsPaneReady => IsPaneReady(SettingsPane.Agents);
    public bool IsIntegrationsPaneReady => IsPaneReady(SettingsPane.Integrations);
    public bool IsGitPaneReady => IsPaneReady(SettingsPane.Git);
    public bool IsWorkspacesPaneReady => IsPaneReady(SettingsPane.Workspaces);
    public bool IsNotificationsPaneReady => IsPaneReady(SettingsPane.Notifications);
    public bool IsGeneralPaneReady => IsPaneReady(SettingsPane.General);
    public bool IsAutomationPaneReady => IsPaneReady(SettingsPane.Automation);
    public bool IsAboutPaneReady => IsPaneReady(SettingsPane.About);
    public bool IsAccountPaneReady => IsPaneReady(SettingsPane.Account);

    private void OnPaneReadinessChanged(SettingsPane pane)
    {
        // Agents attention follows the pane's live state only once the Agents pane is ready;
        // before that it comes from stored reads.
        if (pane == SettingsPane.Agents && IsPaneReady(pane))
        {
            Attention.FollowAgents();
        }
        OnPropertyChanged(pane switch
        {
            SettingsPane.Agents => nameof(IsAgentsPaneReady),
            SettingsPane.Integrations => nameof(IsIntegrationsPaneReady),
            SettingsPane.Git => nameof(IsGitPaneReady),
            SettingsPane.Workspaces => nameof(IsWorkspacesPaneReady),
            SettingsPane.Notifications => nameof(IsNotificationsPaneReady),
            SettingsPane.General => nameof(IsGeneralPaneReady),
            SettingsPane.Automation => nameof(IsAutomationPaneReady),
            SettingsPane.About => nameof(IsAboutPaneReady),
            SettingsPane.Account => nameof(IsAccountPaneReady),
            _ => throw new ArgumentOutOfRangeException(nameof(pane), pane, null),
        });
        if (pane == SelectedPane)
        {
            OnPropertyChanged(nameof(IsSelectedPaneReady));
        }
        // Readiness changes can add values to search rows, so an active search is refreshed.
        RefreshSearch();
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsGeneralSelected), nameof(IsNotificationsSelected), nameof(IsAgentsSelected),
        nameof(IsWorkspacesSelected), nameof(IsGitSelected), nameof(IsIntegrationsSelected), nameof(IsAutomationSelected),
        nameof(IsAboutSelected), nameof(IsAccountSelected), nameof(IsSelectedPaneReady))]
    private SettingsPane selectedPane = SettingsPane.Agents;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSearching))]
    private string searchQuery = string.Empty;

    partial void OnSelectedPaneChanged(SettingsPane value)
    {
        // Selection changes before the first open or after close do not load panes; the first open
        // loads the selected pane itself.
        if (_opened && !_closed)
        {
            ShowPaneAsync(value);
        }
    }

    partial void OnSearchQueryChanged(string value)
    {
        // A changed query resets arrow-key selection and rebuilds from the catalog, then starts
        // the one preload if the window is searching.
        RebuildSearch(true);
        StartSearchPreload();
    }

    public bool IsGeneralSelected
    {
        get => SelectedPane == SettingsPane.General;
        set
        {
            if (value)
            {
                Navigate(SettingsPane.General);
            }
        }
    }

    public bool IsNotificationsSelected
    {
        get => SelectedPane == SettingsPane.Notifications;
        set
        {
            if (value)
            {
                Navigate(SettingsPane.Notifications);
            }
        }
    }

    public bool IsAgentsSelected
    {
        get => SelectedPane == SettingsPane.Agents;
        set
        {
            if (value)
            {
                Navigate(SettingsPane.Agents);
            }
        }
    }

    public bool IsWorkspacesSelected
    {
        get => SelectedPane == SettingsPane.Workspaces;
        set
        {
            if (value)
            {
                Navigate(SettingsPane.Workspaces);
            }
        }
    }

    public bool IsGitSelected
    {
        get => SelectedPane == SettingsPane.Git;
        set
        {
            if (value)
            {
                Navigate(SettingsPane.Git);
            }
        }
    }

    public bool IsIntegrationsSelected
    {
        get => SelectedPane == SettingsPane.Integrations;
        set
        {
            if (value)
            {
                Navigate(SettingsPane.Integrations);
            }
        }
    }

    public bool IsAutomationSelected
    {
        get => SelectedPane == SettingsPane.Automation;
        set
        {
            if (value)
            {
                Navigate(SettingsPane.Automation);
            }
        }
    }

    public bool IsAboutSelected
    {
        get => SelectedPane == SettingsPane.About;
        set
        {
            if (value)
            {
                Navigate(SettingsPane.About);
            }
        }
    }

    public bool IsAccountSelected
    {
        get => SelectedPane == SettingsPane.Account;
        set
        {
            if (value)
            {
                Navigate(SettingsPane.Account);
            }
        }
    }

    private void Navigate(SettingsPane pane)
    {
        // Clearing the search first makes the pane visible; with a query active the search results
        // cover every pane.
        SearchQuery = string.Empty;
        SelectedPane = pane;
    }

    private void OpenLink(SettingsLinkTarget target)
    {
        switch (target)
        {
            case SettingsLinkTarget.BreakReminders:
                RevealAsync(SettingsPane.General, "BreakRemindersSection");
                return;
            case SettingsLinkTarget.ZensavexAccount:
                RevealAsync(SettingsPane.Account, null);
                return;
            case SettingsLinkTarget.Updates:
                RevealAsync(SettingsPane.About, "UpdatesSetting");
                return;
            default:
                RevealAsync(SettingsPane.Automation, null);
                return;
        }
    }

    private void ApplyAccountHeader()
    {
        Nav.Account.StatusAccessibleName = Account.HeaderAccessibleName;
        Nav.Account.ShowAttentionOf(Account.HeaderNeedsYou, "Zensavex account needs you", Account.HeaderAttentionDetail, Account.HeaderAttentionAccessibleName);
        RefreshSearch();
    }

    private void OnAutomationSectionShownChanged()
    {
        OnPropertyChanged(nameof(IsAutomationSectionShown));
        Notifications.ShowAutomationLink = Automation.IsVisible && Automation.HasTelegram;
    }

    private async Task RevealAsync(SettingsPane pane, string? anchor)
    {
        // Search is cleared before selecting so the reveal condition below can hold once the pane
        // has loaded.
        SearchQuery = string.Empty;
        SelectedPane = pane;
        await ShowPaneAsync(pane);
        // The anchor is revealed only if the user stayed on this pane and did not start searching
        // while it loaded; a null anchor just shows the pane.
        if (anchor is not null && SelectedPane == pane && !IsSearching)
        {
            RequestReveal(pane, anchor);
        }
    }

    private void ApplyAttention()
    {
        Nav.Agents.ShowAttentionOf(Attention.AgentsNeedYou, "Agents need you", Attention.AgentsDetail, Attention.AgentsAccessibleName);
        Nav.Accounts.ShowAttentionOf(Attention.AccountsNeedYou, Attention.AccountsTitle, Attention.AccountsDetail, Attention.AccountsAccessibleName);
        RefreshSearch();
    }

    /// <summary>Loads every pane in turn. Each child loads once per window and reruns only after a failed attempt.</summary>
    public async Task LoadAllAsync()
    {
        foreach (SettingsPane pane in Enum.GetValues<SettingsPane>())
        {
            await EnsurePaneLoadedAsync(pane);
        }
    }

    /// <summary>Display seam: loads only the pane being shown. On the first open it also starts the cross-pane attention reads, the Account load when a service exists, and the search preload when Settings is already searching; other panes load later when selected or searched.</summary>
    public async Task EnsureSelectedPaneLoadedAsync()
    {
        Task? attention = null;
        // The first open starts the attention reads before showing the pane; later calls only show
        // the selected pane.
        if (!_opened)
        {
            // The task is kept so tests can await it through AttentionLoad, and so this first call
            // can await it after the pane shows.
            attention = _attentionLoad = LoadAttentionAsync(SelectedPane);
            Automation.IsVisible = Automation.HasAnyConnection;
            if (Account.HasService)
            {
                LoadOnceAsync(Account, Account.EnsureLoadedAsync);
            }
            // Set before the search preload starts, because StartSearchPreload returns early while
            // the window has not opened.
            _opened = true;
            StartSearchPreload();
        }
        // Captured before awaiting, so the reveal only fires if the user has not moved to another
        // pane while it loaded.
        var pane = SelectedPane;
        await ShowPaneAsync(pane);
        var revealAnchor = RevealOnOpen;
        // The open-time reveal happens at most once per window and is dropped if a search began or
        // the selection changed during loading.
        if (revealAnchor is not null && !_revealedOnOpen && SelectedPane == pane && !IsSearching)
        {
            _revealedOnOpen = true;
            RequestReveal(pane, revealAnchor);
        }
        // Opening completes only once the cross-pane attention reads have settled.
        if (attention is not null)
        {
            await attention;
        }
    }

    /// <summary>Test seam: completion of the first open's cross-pane attention reads.</summary>
    internal Task AttentionLoad => _attentionLoad ?? Task.CompletedTask;

    /// <summary>Cross-pane attention reads, each skipped when its pane is the one opening (that pane's own load covers it). Completion means both settled.</summary>
    private async Task LoadAttentionAsync(SettingsPane opening)
    {
        // Each read is replaced by a completed task when its pane is the one opening, since that
        // pane's own load produces the same attention state.
        Task[] reads =
        [
            opening == SettingsPane.Agents ? Task.CompletedTask : Attention.LoadStoredAgentsAsync(_scopeFactory),
            opening == SettingsPane.Integrations ? Task.CompletedTask : Integrations.LoadAttentionAsync(),
        ];
        await Task.WhenAll(reads);
    }

    /// <remarks>Completion means this destination's content was attempted; readiness is re-announced when the load starts and when the current load finishes.</remarks>
    public async Task EnsurePaneLoadedAsync(SettingsPane pane)
    {
        // Readiness is sampled before the new load replaces the stored task, because IsPaneReady
        // reads the stored task.
        var wasReady = IsPaneReady(pane);
        var load = LoadPaneAsync(pane);
        // Stored before awaiting so that a later call for the same pane supersedes this one; the
        // finally block checks it still holds this task.
        _paneLoads[pane] = load;
        // A load that completed synchronously (every child already loaded) announces readiness at
        // once instead of flickering through not-ready.
        if (load.IsCompleted)
        {
            if (!wasReady)
            {
                OnPaneReadinessChanged(pane);
            }
            await load;
            return;
        }

        if (wasReady)
        {
            // The pane is no longer ready while its new load runs.
            OnPaneReadinessChanged(pane);
        }
        try
        {
            await load;
        }
        finally
        {
            // Only the most recent load for this pane announces readiness.
            if (_paneLoads.GetValueOrDefault(pane) == load)
            {
                OnPaneReadinessChanged(pane);
            }
        }
    }

    private async Task LoadPaneAsync(SettingsPane pane)
    {
        switch (pane)
        {
            case SettingsPane.General:
                await LoadOnceAsync(General.Editor, General.Editor.LoadAsync);
                await LoadOnceAsync(General.Tips, General.Tips.LoadAsync);
                await LoadOnceAsync(Health, Health.LoadAsync);
                await LoadOnceAsync(Advanced, Advanced.LoadAsync);
                // The first child error in this fixed order becomes the General pane's error; null
                // when all four loaded cleanly.
                General.ErrorMessage = General.Editor.ErrorMessage ?? General.Tips.ErrorMessage ?? Health.ErrorMessage ?? Advanced.ErrorMessage;
                break;
            case SettingsPane.Notifications:
                await LoadOnceAsync(Notifications, Notifications.LoadAsync);
                // Health is loaded for Notifications too because Notifications reads it;
                // LoadOnceAsync keeps it to one load shared with General.
                await LoadOnceAsync(Health, Health.LoadAsync);
                break;
            case SettingsPane.Agents:
                await LoadOnceAsync(Workspaces, Workspaces.LoadAsync);
                await LoadOnceAsync(StatusIntegrations, StatusIntegrations.LoadAsync);
                break;
            case SettingsPane.Workspaces:
                await LoadOnceAsync(WorkspacePreferences, WorkspacePreferences.LoadAsync);
                await LoadOnceAsync(Advanced, Advanced.LoadAsync);
                break;
            case SettingsPane.Git:
                await LoadOnceAsync(Git, Git.LoadAsync);
                break;
            case SettingsPane.Integrations:
                await LoadOnceAsync(Integrations, () => Integrations.LoadAsync());
                break;
            case SettingsPane.Automation:
                await LoadOnceAsync(Automation, Automation.LoadAsync);
                break;
            case SettingsPane.About:
                await LoadOnceAsync(About, About.LoadAsync);
                break;
            case SettingsPane.Account:
                // No backend account details to read without a service: the pane's own "unavailable" status is the whole answer.
                if (Account.HasService)
                {
                    await LoadOnceAsync(Account, Account.EnsureLoadedAsync);
                }
                break;
        }
    }

    /// <remarks>Each child loads once per window; a running load is shared, and only a load that ended with an error is started again.</remarks>
    private Task LoadOnceAsync(ViewModelBase child, Func<Task> load)
    {
        // A child is reused while its load is running, or once it finished without leaving an
        // error; only a completed load still marked failed is started again.
        if (_loads.TryGetValue(child, out var existing) &&
            (!existing.IsCompleted || !_failedLoads.Contains(child)))
        {
            return existing;
        }
        // The new attempt replaces the stored task, so concurrent callers after this point share
        // the retry rather than starting their own.
        return _loads[child] = Retry();

        async Task Retry()
        {
            // Marked failed before the load starts, so a load that throws also stays marked and is
            // retried next time; the mark clears only when the child reports no error.
            _failedLoads.Add(child);
            await load();
            if (child.ErrorMessage is null)
            {
                _failedLoads.Remove(child);
            }
        }
    }

    /// <summary>
    /// These shown-time refreshes are started without awaiting so the pane load below is not
    /// delayed by them.
    /// </summary>
    private async Task ShowPaneAsync(SettingsPane pane)
    {
        // Shown-time refreshes run without being awaited; Integrations refreshes its problems only once it has loaded.
        if (pane == SettingsPane.About)
        {
            About.OnShownAsync();
        }
        if (pane == SettingsPane.Account)
        {
            Account.OnShownAsync();
        }
        // Problems are reloaded only after a successful load, because an unloaded pane gets them
        // from its own load.
        if (pane == SettingsPane.Integrations && IsLoaded(Integrations))
        {
            Integrations.ReloadProblemsAsync();
        }
        // The window error is cleared per pane shown; a load that throws sets it again with any
        // URL credentials redacted from the message.
        ErrorMessage = null;
        try
        {
            await EnsurePaneLoadedAsync(pane);
        }
        catch (Exception ex)
        {
            ErrorMessage = GitUrlSecurity.RedactText(ex.Message);
        }
    }

    /// <summary>
    /// Loaded means the task finished without faulting and the child is not marked failed; a
    /// running load or an errored load counts as not loaded.
    /// </summary>
    private bool IsLoaded(ViewModelBase child) =>
        _loads.TryGetValue(child, out var load) && load.IsCompletedSuccessfully && !_failedLoads.Contains(child);

    /// <summary>Applies one committed change: refreshes the loaded Claude status after profile changes, then hands the change to the owner.</summary>
    private async Task RefreshAfterCommitAsync(SettingsRefresh changes)
    {
        // A profile mutation refreshes the Claude status child, but only when the Agents pane has loaded it.
        if (changes.HasFlag(SettingsRefresh.ClaudeProfiles) && _loads.ContainsKey(StatusIntegrations))
        {
            await StatusIntegrations.ClaudeCode.LoadAsync();
            if (StatusIntegrations.ClaudeCode.ErrorMessage is { } statusError)
            {
                // Throwing hands the status error to the commit coordinator as a failed commit
                // instead of applying a half-refreshed state.
                throw new InvalidOperationException(statusError);
            }
        }

        if (ApplyChangesAsync is { } apply)
        {
            await apply(changes);
        }
    }

    /// <summary>Whether any open text draft has unsaved character edits; closing with text pending asks once before discarding them.</summary>
    public bool HasPendingTextChanges =>
        General.Editor.HasPendingTextChanges ||
        Health.HasPendingTextChanges ||
        Workspaces.HasPendingTextChanges ||
        WorkspacePreferences.HasPendingTextChanges ||
        Git.HasPendingTextChanges ||
        Integrations.HasPendingTextChanges ||
        Automation.HasPendingTextChanges ||
        Account.HasPendingTextChanges;

    /// <summary>Close command: Settings saves independently, so closing does not validate unrelated panes.</summary>
    [RelayCommand]
    private async Task CloseAsync() => await TryCloseAsync();

    public async Task<bool> TryCloseAsync()
    {
        // A second close after success reports closed; a close while one is running reports not
        // closed without waiting for it.
        if (_closed) return true;
        if (IsClosing) return false;

        IsClosing = true;
        try
        {
            // Pending checks are cancelled before draining so they do not start further commits
            // while the window waits.
            Integrations.CancelPendingChecks();
            // Every saved change already applied in its own commit; closing only waits for the commits still in flight.
            var failureVersion = Commits.FailureVersion;
            await Commits.DrainAsync();
            // A save that failed while draining keeps the window open on that failure.
            if (Commits.FailureVersion != failureVersion) return false;
            if (HasPendingTextChanges)
            {
                // The scope is disposed as soon as the dialog returns, whichever answer is given.
                using (var scope = _scopeFactory.CreateScope())
                {
                    if (!await scope.ServiceProvider.GetRequiredService<IDialogService>().ShowDialogAsync<bool>(new ConfirmDialogViewModel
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
            }
            // Marked closed before RequestClose so callbacks and the search preload see the window
            // as closed.
            _closed = true;
            About.Dismiss();
            Agents.Dismiss();
            RequestClose?.Invoke();
            return true;
        }
        catch (Exception ex)
        {
            ErrorMessage = GitUrlSecurity.RedactText(ex.Message);
            return false;
        }
        finally
        {
            // Always reset, so a refused or failed close lets a later attempt run.
            IsClosing = false;
        }
    }

    private async Task SignInAsync(ClaudeProfile profile)
    {
        // The pending action is recorded before closing so the owner can act on it once the window
        // is gone; a refused close clears it again.
        PendingClaudeLogin = profile;
        if (!await TryCloseAsync())
        {
            PendingClaudeLogin = null;
        }
    }

    private async Task ReportProblemAsync()
    {
        PendingReportProblem = true;
        if (!await TryCloseAsync())
        {
            PendingReportProblem = false;
        }
    }

    private async Task DownloadUpdateAsync(string version)
    {
        PendingUpdateDownload = version;
        if (!await TryCloseAsync())
        {
            PendingUpdateDownload = null;
        }
    }

    private async Task OpenGettingStartedAfterCloseAsync()
    {
        PendingSetupWizard = true;
        if (!await TryCloseAsync())
        {
            PendingSetupWizard = false;
        }
    }

    // Shortens a prerelease suffix for the nav row: "1.2.3-beta.4" becomes "1.2.3-b4".
    internal static string ShortVersion(string version)
    {
        var dash = version.IndexOf('-', StringComparison.Ordinal);
        if (dash < 0) return version;

        // Empty segments are dropped, so "1.2.3-" yields no parts and returns "1.2.3".
        var parts = version[(dash + 1)..].Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return version[..dash];

        // Only the first segment is shortened; unknown channels stay as typed, so "1.2.3-rc.1"
        // becomes "1.2.3-rc1".
        var channel = parts[0].ToLowerInvariant() switch { "alpha" => "a", "beta" => "b", "preview" => "p", var p => p };
        // Remaining segments join without dots: "1.2.3-beta.4.5" becomes "1.2.3-b45".
        return version[..dash] + "-" + channel + string.Concat(parts.Skip(1));
    }

    /// <summary>Left-hand navigation rows, in display order.</summary>
    public SettingsNavRows Nav { get; }

    /// <summary>The one search preload started per window.</summary>
    private Task? _searchPreload;
    private bool _selectionMoved;
    private IReadOnlyList<SettingsSearchEntry> _searchResults = [];
    public IReadOnlyList<SettingsSearchEntry> SearchResults => _searchResults;
    private IReadOnlyList<object> _searchRows = [];
    public IReadOnlyList<object> SearchRows => _searchRows;
    private IReadOnlyList<SettingsSearchResultViewModel> _resultRows = [];

    public bool HasSearchResults => IsSearching && _searchResults.Count > 0;
    public bool HasNoSearchResults => IsSearching && _searchResults.Count == 0;
    public bool HasSeveralSearchResults => _searchResults.Count > 1;

    [ObservableProperty]
    private SettingsSearchResultViewModel? selectedSearchResult;

    public string SearchHeading => _searchResults.Count == 1
        ? $"1 setting matches “{SearchQuery.Trim()}”"
        : $"{_searchResults.Count} settings match “{SearchQuery.Trim()}”";
    public string NoResultsHeading => $"No settings match “{SearchQuery.Trim()}”";

    /// <summary>The sentence shown for a query asking about themes or colours, which this app does not offer; the view shows it when non-null.</summary>
    private const string ThemeSentence = "Zensavex has one dark theme, so there is nothing to change.";

    private static readonly string[] ThemeWords = ["theme", "themes", "dark", "light", "appearance", "color", "colour", "colors", "colours"];

    public string? NoResultsSentence => SettingsSearchEntry.Tokens(SearchQuery)
        .Any(token => ThemeWords.Contains(token, StringComparer.OrdinalIgnoreCase))
        ? ThemeSentence
        : null;
    public bool HasNoResultsSentence => NoResultsSentence is not null;

    /// <summary>Whether searching begins background collection of searchable child values. Runtime settings windows enable it; tests and previews leave hydration to their explicit pane loads.</summary>
    public bool LoadsSearchValues { get; set; }

    internal Task SearchPreload => _searchPreload ?? Task.CompletedTask;

    private void RefreshSearch()
    {
        if (IsSearching)
        {
            RebuildSearch(false);
        }
    }

    public void MoveSearchSelection(int delta)
    {
        int IndexOf(SettingsSearchResultViewModel row)
        {
            for (var index = 0; index < _resultRows.Count; index++)
            {
                if (ReferenceEquals(_resultRows[index], row))
                {
                    return index;
                }
            }
            return -1;
        }

        if (_resultRows.Count == 0) return;
        var index = SelectedSearchResult is { } row ? IndexOf(row) : -1;
        // With nothing selected the first row is chosen whatever the delta; otherwise the move
        // clamps at both ends instead of wrapping.
        var target = index < 0 ? 0 : Math.Clamp(index + delta, 0, _resultRows.Count - 1);
        _selectionMoved = true; // arrow keys overrule the relevance top for the remaining query; new queries pick it again
        SelectedSearchResult = _resultRows[target];
    }

    private void RebuildSearch(bool newQuery)
    {
        if (newQuery)
        {
            _selectionMoved = false; // a new query starts relevance preselection over; later refreshes keep its choice
        }
        // Only a row picked with the arrow keys is carried over; otherwise the rebuild selects the
        // top result.
        var previous = _selectionMoved ? SelectedSearchResult?.Entry : null;
        var query = SearchQuery.Trim();
        List<SettingsSearchEntry> entries = [];
        List<object> rows = [];
        List<SettingsSearchResultViewModel> resultRows = [];
        if (IsSearching)
        {
            var tokens = SettingsSearchEntry.Tokens(query);
            // Relevance sorts within each pane; ties keep the catalog order, and a pane's rows stay together under one group header.
            var candidates = SearchCatalog()
                .Select((entry, index) => (entry, index))
                .Where(candidate => IsListed(candidate.entry) && candidate.entry.Matches(query))
                .Select(candidate => (candidate.entry, candidate.index, rank: candidate.entry.Rank(query)))
                .ToList();
            foreach (var group in candidates
                .GroupBy(candidate => candidate.entry.Pane)
                .Select(group => group.OrderBy(candidate => candidate.rank).ThenBy(candidate => candidate.index).ToList())
                .OrderBy(group => group[0].rank)
                .ThenByDescending(group => group.Count)
                .ThenBy(group => group[0].entry.Pane))
            {
                // The second argument marks only the first header in the list.
                rows.Add(new SettingsSearchGroupHeader(SectionName(group[0].entry.Pane), rows.Count == 0));
                var first = true;
                foreach (var candidate in group)
                {
                    var row = new SettingsSearchResultViewModel(candidate.entry, tokens, first, ValueOf(candidate.entry));
                    first = false;
                    rows.Add(row);
                    resultRows.Add(row);
                    entries.Add(candidate.entry);
                }
            }
        }
        var previousRows = _resultRows;
        // Same entries in the same order on a refresh keep the row objects, so selection and focus
        // in the view are not disturbed.
        if (!newQuery && previousRows.Count == resultRows.Count && previousRows.Select(row => row.Entry).SequenceEqual(entries))
        {
            // Same rows as before: keep the existing row objects and selection, updating only the displayed values.
            for (var index = 0; index < resultRows.Count; index++)
            {
                previousRows[index].Value = resultRows[index].Value;
            }
            return;
        }

        _searchResults = entries;
        _searchRows = rows;
        _resultRows = resultRows;
        OnPropertyChanged(nameof(SearchResults));
        OnPropertyChanged(nameof(SearchRows));
        OnPropertyChanged(nameof(HasSearchResults));
        OnPropertyChanged(nameof(HasNoSearchResults));
        OnPropertyChanged(nameof(HasSeveralSearchResults));
        OnPropertyChanged(nameof(SearchHeading));
        OnPropertyChanged(nameof(NoResultsHeading));
        OnPropertyChanged(nameof(NoResultsSentence));
        OnPropertyChanged(nameof(HasNoResultsSentence));
        // A row chosen with the arrow keys stays selected while it remains; otherwise the top result is selected.
        SelectedSearchResult = (previous is null ? null : resultRows.FirstOrDefault(row => row.Entry == previous)) ?? resultRows.FirstOrDefault();
        foreach (var nav in Nav.All)
        {
            nav.IsSearching = IsSearching;
            // Each nav row counts the results in its own pane; outside a search all counts are
            // zero.
            nav.SearchCount = resultRows.Count(row => row.Entry.Pane == nav.Pane);
        }
    }

    partial void OnSelectedSearchResultChanged(SettingsSearchResultViewModel? oldValue, SettingsSearchResultViewModel? newValue)
    {
        if (oldValue is not null)
        {
            // Both rows are updated so exactly one result row is marked selected.
            oldValue.IsSelected = false;
        }
        if (newValue is not null)
        {
            newValue.IsSelected = true;
        }
    }

    /// <summary>The search catalog for this window: repository-scoped rows depend on the Git repository scope, and one row per account joins once the account list has been loaded.</summary>
    private List<SettingsSearchEntry> SearchCatalog()
    {
        var repository = Git.HasRepositoryScope;
        // Account rows join the catalog only after the account list has loaded successfully.
        var accounts = AccountsLoaded
            ? Integrations.AccountRows.Select(SearchAccount).ToList()
            : [];
        return SettingsSearchCatalog.Build(repository, accounts).ToList();
    }

    private static SettingsSearchAccount SearchAccount(AccountSettingsRowViewModel row)
    {
        // Providers with no key use an empty key rather than null.
        var providerKey = IntegrationsSettingsViewModel.ProviderKeyFor(row.Provider) ?? string.Empty;
        var label = row.ReplaceTokenLabel switch
        {
            "New token" => "access token",
            var api when api.StartsWith("API", StringComparison.Ordinal) => api,
            var other => char.ToLowerInvariant(other[0]) + other[1..],
        };
        return new SettingsSearchAccount(providerKey, row.Id, row.DisplayName, label);
    }

    /// <summary>True once this window has successfully read the account list.</summary>
    private bool AccountsLoaded => IsLoaded(Integrations);

    private bool IsListed(SettingsSearchEntry entry)
    {
        if (entry.WindowsOnly && !OperatingSystem.IsWindows())
        {
            return false;
        }
        if (entry.RepositoryOnly && !Git.HasRepositoryScope)
        {
            return false;
        }
        return IsOffered(entry);
    }

    /// <summary>Whether a conditional row is currently offered, judged by the same state that decides whether the pane shows it.</summary>
    private bool IsOffered(SettingsSearchEntry entry) => entry.Gate switch
    {
        SettingsSearchGate.CliRepair => StatusIntegrations.ShowCliRepair,
        SettingsSearchGate.StoredTokens => !Git.IsCredentialsLoaded || Git.Credentials.ShowTokensRow,
        SettingsSearchGate.NotConnected => !AccountsLoaded || ProviderRow(entry.ProviderKey) is not { IsConnected: true },
        SettingsSearchGate.NoAccounts => !AccountsLoaded || !Integrations.AccountRows.Any(),
        SettingsSearchGate.Telegram => Automation.HasTelegram,
        SettingsSearchGate.ZensavexServer => Automation.HasZensavexServer,
        SettingsSearchGate.ZensavexAccount => Account.HasService,
        SettingsSearchGate.DevelopmentBuild => BuildInfo.ExperimentalFeaturesEnabled,
        SettingsSearchGate.IsolatedFolderSessions => Advanced.ShowIsolatedFolderSessionSettings,
        _ => true,
    };

    /// <summary>Where to land when a row is not offered: stored tokens fall back to the Git sign-in section, some gates have no fallback, and the rest keep their own anchor.</summary>
    private static string? GateFallback(SettingsSearchEntry entry) => entry.Gate switch
    {
        SettingsSearchGate.StoredTokens => "GitSignInSection",
        SettingsSearchGate.CliRepair or SettingsSearchGate.DevelopmentBuild => null,
        SettingsSearchGate.IsolatedFolderSessions => null,
        _ => entry.Anchor,
    };

    private AccountsProviderRowViewModel? ProviderRow(string key) => Integrations.Providers.FirstOrDefault(p => p.Key == key);

    /// <summary>Prepares the revealed anchor (account rows on the Integrations pane, Zensavex account targets everywhere) and hands it to the view.</summary>
    private void RequestReveal(SettingsPane pane, string anchor, SettingsSearchEntry? entry = null)
    {
        if (pane == SettingsPane.Integrations)
        {
            // Account-row preparation runs first so its chosen anchor can still be mapped by the
            // Zensavex account step.
            anchor = PrepareAccountsReveal(anchor, entry);
        }
        anchor = PrepareZensavexAccountReveal(anchor);
        RevealRequested?.Invoke(anchor);
    }

    /// <summary>Maps the Zensavex account anchors to the control that is actually shown, falling back to the account card's identity region.</summary>
    private string PrepareZensavexAccountReveal(string anchor)
    {
        switch (anchor)
        {
            case ZensavexAccountSectionAnchor:
                return ZensavexAccountCardTarget;
            case ZensavexAccountAddressTarget:
                // The address box shows only when a custom server is allowed and the user is
                // signed out; otherwise the card is revealed.
                if (!Account.AllowsCustomServer || !Account.IsSignedOut)
                {
                    return ZensavexAccountCardTarget;
                }
                // The other-server form is opened so the address box exists when the view reveals
                // it.
                Account.ShowOtherServer = true;
                return anchor;
            case ZensavexAccountSignInTarget when Account.ShowSignInButton:
                return anchor;
            case ZensavexAccountSignInTarget when Account.ShowSignOut:
                return "ZensavexAccountSignOutButton";
            case ZensavexAccountSignInTarget:
                return ZensavexAccountCardTarget;
            case ZensavexWebhooksKeyRepairTarget:
                // The server connection is expanded so either the repair button or the connection
                // itself is on screen.
                Automation.ExpandedConnection = "zensavex-server";
                return Account.ShowKeyRepair ? anchor : "ZensavexServerConnection";
            default:
                return anchor;
        }
    }

    private string PrepareAccountsReveal(string anchor, SettingsSearchEntry? entry)
    {
        const string sectionAnchor = "AccountsSection";
        if (entry?.AccountId is { } id && anchor == sectionAnchor)
        {
            // An account-keyed entry targets that account's row when it can be prepared.
            return Integrations.PrepareReveal(anchor, id) ? AccountRevealPrefix + id : sectionAnchor;
        }
        if (entry is not null && entry.AccountId is null && entry.ProviderKey is { } key && ProviderRow(key) is { } row)
        {
            // A provider-keyed entry selects that provider; an add-account row on a connected provider opens its add-another form.
            Integrations.SelectedProviderKey = key;
            // A connected provider has no "connect" form, so the add-another form stands in for
            // it.
            if (entry.Gate == SettingsSearchGate.NotConnected && row.IsConnected)
            {
                row.IsAddingAnother = true;
            }
            return anchor;
        }
        return Integrations.PrepareReveal(anchor, entry?.AccountId) ? anchor : sectionAnchor;
    }

    /// <summary>Starts the one background preload of searchable values, only while an open window is searching.</summary>
    private void StartSearchPreload()
    {
        // At most one preload per window, and only for a runtime window that has opened, is still
        // open and is searching.
        if (!LoadsSearchValues || !IsSearching || !_opened || _closed || _searchPreload is not null) return;
        _searchPreload = PreloadSearchSourcesAsync();
    }

    /// <summary>Loads, in order, the sources whose values search can show, refreshing the results after each step and stopping once the window has closed.</summary>
    private async Task PreloadSearchSourcesAsync()
    {
        Func<Task>[] phases =
        [
            () => EnsurePaneLoadedAsync(SettingsPane.Integrations),
            () => LoadOnceAsync(Workspaces, Workspaces.LoadAsync),
            Git.LoadCredentialsAsync,
            () => EnsurePaneLoadedAsync(SettingsPane.Workspaces),
            () => EnsurePaneLoadedAsync(SettingsPane.Notifications),
            () => EnsurePaneLoadedAsync(SettingsPane.General),
            () => EnsurePaneLoadedAsync(SettingsPane.About),
        ];
        foreach (var load in phases)
        {
            // Checked between steps, so a close stops further loads but not one already running.
            if (_closed)
            {
                return;
            }
            try
            {
                await load();
            }
            catch (Exception)
            {
                // A failed step leaves its values out of search; the remaining steps still run, and the pane shows its own error.
            }
            // Results refresh after each step, failed or not, so values appear as soon as their
            // source has loaded.
            RefreshSearch();
        }
    }

    private SettingsSearchValue? ValueOf(SettingsSearchEntry entry)
    {
        if (entry.Pane == SettingsPane.Integrations)
        {
            return AccountsValue(entry);
        }
        return entry.Anchor switch
        {
            "ClaudeAgentSection" => AgentValue("claude", () => Workspaces.ClaudeHarnessEnabled),
            "CodexAgentSection" => AgentValue("codex", () => Workspaces.CodexHarnessEnabled),
            "OpenCodeAgentSection" => AgentValue("opencode", () => Workspaces.OpenCodeHarnessEnabled),
            "AntigravityAgentSection" => AgentValue("antigravity", () => Workspaces.AntigravityHarnessEnabled),
            "MoreAgentsSection" => MoreAgentsValue(),
            "ClaudeUsageSetting" => OnOff(Workspaces, () => Workspaces.ClaudeTelemetryEnabled),
            "PullStrategySetting" => Text(IsLoaded(Git) ? Git.Configuration.SelectedPullStrategy?.Label : null),
            "LineEndingsSetting" => Text(IsLoaded(Git) ? Git.Configuration.SelectedLineEndings?.Label : null),
            "GitPasswordStoreSetting" => Text(Git.IsCredentialsLoaded ? Git.Credentials.SelectedPasswordStore?.Label : null),
            "GitSshKeySection" => Git.IsCredentialsLoaded ? new SettingsSearchValue(Git.Credentials.HasSshKey ? GitSettingsText.Abbreviate(Git.Credentials.SshKeyPath) : "Not set", false) : null,
            "WorkspaceCreationSection" => OnOff(Advanced, () => Advanced.UpdateBaseBranchOnCreate),
            "WorkspaceCleanupSection" => OnOff(WorkspacePreferences, () => WorkspacePreferences.LeftoverCleanupEnabled),
            "LeftoverCleanupDaysSetting" => Text(IsLoaded(WorkspacePreferences) && WorkspacePreferences.Retention.Baseline is {} days ? days == 1 ? "1 day" : $"{days} days" : null),
            "DesktopNotificationsSetting" => OnOff(Notifications, () => Notifications.InboxDesktopOn),
            "InboxSoundSetting" => OnOff(Notifications, () => Notifications.InboxSoundOn),
            "InboxBadgeSetting" => OnOff(Notifications, () => Notifications.InboxBadgeOn),
            "BreakNotificationSetting" => OnOff(Health, () => Health.NotifyOn),
            "EditorSetting" => Text(IsLoaded(General.Editor) ? General.Editor.SavedEditorLabel : null),
            "TipsSetting" => OnOff(General.Tips, () => General.Tips.ShowTips),
            "BreakRemindersSection" => OnOff(Health, () => Health.Enabled),
            "VersionSection" => new SettingsSearchValue(FullVersion, false),
            ZensavexAccountSectionAnchor => Account.SearchValue,
            "CrashReportOfferSetting" => OnOff(About, () => Diagnostics.OfferCrashReports),
            _ => null,
        };
    }

    private SettingsSearchValue? AgentValue(string kind, Func<bool> offered)
    {
        // A missing agent reads "Not installed" unless Workspaces has loaded and shows it as not
        // offered.
        if (Attention.IsAgentMissing(kind) && (!IsLoaded(Workspaces) || offered()))
        {
            // A missing agent that is (or may be) offered needs attention; an unoffered one reads "Not offered" below.
            return new SettingsSearchValue("Not installed", true);
        }
        // Null until Workspaces loads, so the row shows no value rather than a guessed one.
        return IsLoaded(Workspaces) ? new SettingsSearchValue(offered() ? "Offered" : "Not offered", false) : null;
    }

    private SettingsSearchValue? MoreAgentsValue()
    {
        List<string> kinds = [.. AiHarness.CatalogOptions.Select(option => option.Kind)];
        if (kinds.Any(kind => Attention.IsAgentMissing(kind) && (!IsLoaded(Workspaces) || Workspaces.IsCatalogHarnessEnabled(kind))))
        {
            // Any missing catalog agent that is (or may be) offered makes the whole group need attention.
            return new SettingsSearchValue("Not installed", true);
        }
        if (!IsLoaded(Workspaces)) return null;
        var offeredCount = kinds.Count(Workspaces.IsCatalogHarnessEnabled);
        return new SettingsSearchValue(offeredCount == 0 ? "None offered" : $"{offeredCount} offered", false);
    }

    /// <summary>Account search values: an account-keyed entry shows that account's own state (or its filter and task-status summaries), a provider-keyed entry shows the provider's connection state, attention phrase or account count.</summary>
    private SettingsSearchValue? AccountsValue(SettingsSearchEntry entry)
    {
        if (!AccountsLoaded) return null;
        if (entry.AccountId is { } id)
        {
            // An account removed since the catalog was built shows no value.
            if (Integrations.AccountRows.FirstOrDefault(row => row.Id == id) is not { } account) return null;
            return entry.Anchor switch
            {
                "InboxFiltersSection" => Text(account.InboxFilter is not null ? account.FiltersSummary : null),
                "TaskStatusSection" => Text(account.StatusRows.Count > 0 ? account.TaskStatusSummary : null),
                _ => new SettingsSearchValue(account.StatusLabel, account.NeedsAttention),
            };
        }
        // A provider entry always has a key here, since account entries returned above.
        if (ProviderRow(entry.ProviderKey!) is not { } row) return null;
        if (!row.IsConnected) return new SettingsSearchValue("Not connected", false);
        if (entry.Gate == SettingsSearchGate.NotConnected) return null; // connected: the row has no value of its own, the section does
        return row.AttentionPhrase is { } attention
            ? new SettingsSearchValue(attention, true)
            : new SettingsSearchValue(row.Accounts.Count == 1 ? "1 account" : $"{row.Accounts.Count} accounts", false);
    }

    private SettingsSearchValue? OnOff(ViewModelBase source, Func<bool> value) => IsLoaded(source) ? new SettingsSearchValue(value() ? "On" : "Off", false) : null;

    /// <summary>
    /// Blank text counts as no value, so the row shows nothing rather than an empty label.
    /// </summary>
    private static SettingsSearchValue? Text(string? text) => string.IsNullOrWhiteSpace(text) ? null : new SettingsSearchValue(text, false);

    private static string SectionName(SettingsPane pane) => pane switch
    {
        SettingsPane.Integrations => "Accounts",
        SettingsPane.About => "About Zensavex",
        SettingsPane.Account => "Zensavex account",
        _ => pane.ToString(),
    };

    /// <summary>Records, for each save state, the search entry a failed save lands on.</summary>
    private void RegisterFailureLocations()
    {
        void Register(string anchor, params SettingsSaveState[] states)
        {
            var target = CatalogEntry(anchor);
            foreach (var state in states)
            {
                // A later registration for the same state replaces the earlier one.
                _failureLocations[state] = target;
            }
        }

        // A catalog row whose failure lands on a different anchor than the row's own.
        void RegisterTarget(string anchor, string target, params SettingsSaveState[] states)
        {
            // The copy keeps the catalog row's pane and text but reveals the given target.
            var entry = CatalogEntry(anchor) with { Anchor = target };
            foreach (var state in states)
            {
                _failureLocations[state] = entry;
            }
        }

        // Git's config keys can live in the global or the repository scope; the entry records which one failed.
        void RegisterUserLocation(string anchor, SettingsSaveState first, SettingsSaveState? second = null, bool global = true)
        {
            // The scope is recorded so opening the failure switches the Git pane to the scope that
            // failed.
            var entry = CatalogEntry(anchor) with { GitGlobalScope = global };
            _failureLocations[first] = entry;
            if (second is not null)
            {
                _failureLocations[second] = entry;
            }
        }

        Register("EditorSetting",
            General.Editor.EditorState
        );
        Register("TipsSetting",
            General.Tips.SaveState
        );
        Register("BreakRemindersSection",
            Health.EnabledState,
            Health.DurationsState
        );
        Register("BreakNotificationSetting",
            Health.NotifyState
        );
        Register("ExperimentsSection",
            Advanced.CoauthorsState,
            Advanced.IsolatedFolderSessionsState
        );
        Register("CrashReportOfferSetting",
            Diagnostics.OfferState
        );
        Register("DesktopNotificationsSetting",
            Notifications.DesktopState
        );
        Register("InboxSoundSetting",
            Notifications.SoundState
        );
        Register("InboxBadgeSetting",
            Notifications.BadgeState
        );
        Register("ClaudeAgentSection",
            Workspaces.HarnessState,
            StatusIntegrations.ClaudeCode.ActionState
        );
        Register("CodexAgentSection",
            StatusIntegrations.Codex.ActionState
        );
        Register("OpenCodeAgentSection",
            StatusIntegrations.OpenCode.ActionState
        );
        Register("ClaudeUsageSetting",
            Workspaces.TelemetryState
        );
        Register("ClaudeProfilesSection",
            Workspaces.ProfileState,
            Workspaces.NewAccountDraft.State
        );
        Register("CustomAgentSection",
            Workspaces.AgentCommandState
        );
        Register("AgentStatusSection",
            StatusIntegrations.ActionState
        );
        Register("WorkspaceCreationSection",
            Advanced.UpdateBaseState
        );
        Register("WorkspaceShellSetting",
            WorkspacePreferences.ShellState
        );
        Register("WorkspaceCleanupSection",
            WorkspacePreferences.CleanupState,
            WorkspacePreferences.RetentionState
        );
        Register("FolderSessionLimitsSection",
            WorkspacePreferences.FolderLimitsState
        );

        RegisterUserLocation("GitCommitsSection", Git.Identity.GlobalNameDraft.State, Git.Identity.GlobalEmailDraft.State);
        RegisterUserLocation("GitCommitsSection", Git.Identity.LocalNameDraft.State, Git.Identity.LocalEmailDraft.State, false);
        RegisterUserLocation("GitSignCommitsSetting", Git.Identity.GlobalSigningSave);
        RegisterUserLocation("GitSignCommitsSetting", Git.Identity.LocalSigningSave, global: false);
        RegisterUserLocation("GitSignWithSetting", Git.Identity.GlobalSigningFormatSave);
        RegisterUserLocation("GitSignWithSetting", Git.Identity.LocalSigningFormatSave, global: false);
        RegisterUserLocation("GitSigningKeySetting", Git.Identity.GlobalSigningKeySave, Git.Identity.GlobalSigningKeyDraft.State);
        RegisterUserLocation("GitSigningKeySetting", Git.Identity.LocalSigningKeySave, Git.Identity.LocalSigningKeyDraft.State, false);
        Register("PullStrategySetting",
            Git.Configuration.PullStrategySave
        );
        Register("LineEndingsSetting",
            Git.Configuration.LineEndingsSave
        );
        Register("GitAdvancedSection",
            Git.Configuration.AdvancedSave
        );
        Register("GitPasswordStoreSetting",
            Git.Credentials.PasswordStoreSave
        );
        Register("GitSshKeySection",
            Git.Credentials.SshSave
        );
        Register("AccountsSection",
            Integrations.ActionState
        );
        Register("TelegramConnection",
            [.. Automation.TelegramSaveStates]
        );
        RegisterTarget(ZensavexAccountSectionAnchor, ZensavexAccountSignInTarget, Account.ActionState);
        RegisterTarget(ZensavexAccountSectionAnchor, ZensavexAccountAddressTarget, Account.AddressDraft.State);
        RegisterTarget("ZensavexServerConnection", ZensavexWebhooksKeyRepairTarget, [.. Automation.ZensavexServerSaveStates]);
    }

    /// <summary>The search entry a failed save lands on, carrying the Git scope of the failed write when there is one; null when the state has no known location.</summary>
    internal SettingsSearchEntry? FailureLocationOf(SettingsSaveState state)
    {
        // Looked up before the registered map so its Git scope applies even to registered entries.
        var authenticationAnchor = Integrations.FailureAnchorFor(state);
        var gitGlobalScope = Git.Configuration.EntrySaveScope(state);
        if (_failureLocations.GetValueOrDefault(state) is not { } entry)
        {
            // Unregistered states are tried in order: account authentication, Claude profiles,
            // stored HTTPS tokens, then Git advanced config.
            var anchor = authenticationAnchor ?? (Workspaces.OwnsProfileState(state)
                ? "ClaudeProfilesSection"
                : Git.Credentials.StoredTokenHosts.Any(row => row.SaveState == state)
                    ? "GitHttpsTokensSection"
                    : gitGlobalScope is not null
                        ? "GitAdvancedSection"
                        : null);
            if (anchor is null)
            {
                return null;
            }
            entry = CatalogEntry(anchor);
        }
        return gitGlobalScope is null ? entry : entry with { GitGlobalScope = gitGlobalScope };
    }

    /// <summary>
    /// Throws when the anchor is not in the catalog, so every registered anchor must exist there.
    /// </summary>
    private static SettingsSearchEntry CatalogEntry(string anchor) =>
        SettingsSearchCatalog.Entries.First(e => e.Anchor == anchor);

    /// <summary>Escape goes to the registered handlers first; otherwise it clears an active search, and otherwise it closes the window.</summary>
    [RelayCommand]
    private async Task EscapeAsync()
    {
        if (EscapeHandlers.TryHandle())
        {
            return;
        }
        if (IsSearching)
        {
            ClearSearch();
        }
        else
        {
            await TryCloseAsync();
        }
    }

    [RelayCommand]
    private async Task OpenSelectedSearchResultAsync()
    {
        if (SelectedSearchResult is not null)
        {
            await OpenSearchResultAsync(SelectedSearchResult.Entry);
        }
    }

    [RelayCommand]
    private async Task OpenSearchResultAsync(SettingsSearchEntry? result)
    {
        if (result is null) return;
        SearchQuery = string.Empty;
        SelectedPane = result.Pane;
        // An entry carrying a Git scope switches the Git pane to that scope.
        if (result.GitGlobalScope is { } global)
        {
            // A repository scope is chosen only when one exists; otherwise the global scope is
            // shown.
            Git.IsRepositoryScope = !global && Git.HasRepositoryScope;
        }
        // The gate is judged after the pane has loaded; an unoffered row lands on its fallback.
        await ShowPaneAsync(result.Pane);
        // A selection made while the pane was loading is not overridden.
        if (SelectedPane != result.Pane || IsSearching) return;
        // An unoffered row lands on its fallback anchor; a null fallback shows the pane without
        // revealing.
        var target = IsOffered(result) ? result.Anchor : GateFallback(result);
        if (target is not null)
        {
            RequestReveal(result.Pane, target, result);
        }
    }

    [RelayCommand]
    private void ClearSearch() => SearchQuery = string.Empty;
}
