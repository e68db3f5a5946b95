using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.App.Services;
using Zensavex.Domain.Enums;

namespace Zensavex.App.ViewModels;

/// <summary>The Accounts settings page: one row per connected service that opens to the accounts under
/// it, then one inline form to connect another.</summary>
public partial class IntegrationsSettingsViewModel : ViewModelBase, IClosableViewModel
{
    public const string AccountsAnchor = "AccountsSection";

    /// <summary>Which account's Inbox filters to show, named with its <c>accountId</c>.</summary>
    public const string InboxFiltersAnchor = "InboxFiltersSection";

    /// <summary>Which account's task status rules to show.</summary>
    public const string TaskStatusAnchor = "TaskStatusSection";
    private readonly IServiceScopeFactory _scopeFactory;
    private SettingsCommitCoordinator? _commits;
    private CancellationTokenSource? _jiraDetect;
    private JiraDeploymentKind? _detectedJira;
    private string? _connectingKey;
    private Guid? _revealAccount;
    private IDisposable? _removalEscape;
    private IReadOnlyList<AccountSyncProblemInfo> _problems = Array.Empty<AccountSyncProblemInfo>();

    /// <summary>The clock the page reads the time from.</summary>
    public TimeProvider Clock { get; init; } = TimeProvider.System;

    /// <summary>The moment this page counts time in.</summary>
    internal DateTime Now => Clock.GetUtcNow().UtcDateTime;

    /// <summary>How long the connect form waits under a typed address before it asks for what the site
    /// is. Long enough that typing the address's full length never fires; short so it does not feel
    /// like waiting.</summary>
    internal TimeSpan JiraDetectDelay { get; init; } = TimeSpan.FromMilliseconds(400);

    /// <summary>The signed-in accounts, every provider together, in no particular order: each row sorts
    /// its own slice, because the order is its provider's and the provider is the row.</summary>
    public ObservableCollection<IntegrationAccountListItem> Accounts { get; } = [];

    /// <summary>Connect, retry, discard, open in browser: one operation at a time, shared across the
    /// form and every row's panels, each surfacing its own error beside its own button.</summary>
    public SettingsSaveState ActionState { get; } = new();

    /// <summary>What to mint where — the exact scopes named and one-click links above each token field.
    /// Fills before the first keystroke, as the warning does.</summary>
    public ProviderTokenGuide GitHubTokenGuide { get; } = ProviderTokenScopes.For(ProviderKind.GitHub);

    /// <inheritdoc cref="GitHubTokenGuide"/>
    public ProviderTokenGuide GitLabTokenGuide { get; } = ProviderTokenScopes.For(ProviderKind.GitLab);

    /// <inheritdoc cref="GitHubTokenGuide"/>
    public ProviderTokenGuide JiraTokenGuide { get; } = ProviderTokenScopes.For(ProviderKind.Jira);

    /// <inheritdoc cref="GitHubTokenGuide"/>
    public ProviderTokenGuide AzureDevOpsTokenGuide { get; } = ProviderTokenScopes.For(ProviderKind.AzureDevOps);

    /// <inheritdoc cref="GitHubTokenGuide"/>
    public ProviderTokenGuide LinearTokenGuide { get; } = ProviderTokenScopes.For(ProviderKind.Linear);

    /// <inheritdoc cref="GitHubTokenGuide"/>
    public ProviderTokenGuide YouTrackTokenGuide { get; } = ProviderTokenScopes.For(ProviderKind.YouTrack);

    public IntegrationsSettingsViewModel(
        IServiceScopeFactory scopeFactory,
        TaskAutomationSettingsViewModel? taskAutomation = null)
    {
        _scopeFactory = scopeFactory;
        TaskAutomation = taskAutomation ?? new TaskAutomationSettingsViewModel(scopeFactory);

        GitHub = new AccountsProviderRowViewModel(ProviderKind.GitHub, "github",
            "Pull requests, issues and reviews", SelectProvider);
        GitLab = new AccountsProviderRowViewModel(ProviderKind.GitLab, "gitlab",
            "Merge requests and issues", SelectProvider);
        Jira = new AccountsProviderRowViewModel(ProviderKind.Jira, "jira",
            "Issues assigned to you", SelectProvider);
        AzureDevOps = new AccountsProviderRowViewModel(ProviderKind.AzureDevOps, "ado",
            "Pull requests and work items", SelectProvider);
        Linear = new AccountsProviderRowViewModel(ProviderKind.Linear, "linear",
            "Issues assigned to you", SelectProvider);
        YouTrack = new AccountsProviderRowViewModel(ProviderKind.YouTrack, "youtrack",
            "Issues assigned to you", SelectProvider);

        Providers = [GitHub, GitLab, Jira, AzureDevOps, Linear, YouTrack];
        Found = new FoundAccountsViewModel(scopeFactory, AfterFoundConnectedAsync);

        GitHubFormKeys = FormKeys("github", () => AddGitHubPatCommand.ExecuteAsync(null));
        GitLabFormKeys = FormKeys("gitlab", () => AddGitLabPatCommand.ExecuteAsync(null));
        AzureDevOpsFormKeys = FormKeys("ado", () => AddAzureDevOpsPatCommand.ExecuteAsync(null));
        LinearFormKeys = FormKeys("linear", () => AddLinearAccountCommand.ExecuteAsync(null));
        YouTrackFormKeys = FormKeys("youtrack", () => AddYouTrackAccountCommand.ExecuteAsync(null));
        // Jira's form stays key-live while busy so Escape can reach CancelJira during verifying;
        // the other forms answer only while their connect form shows.
        JiraFormKeys = new SettingsFormKeys(
            () => Jira.ShowConnectForm || IsJiraBusy,
            // A busy form sits over every field, so its own Enter would verify nothing the visible
            // button would not.
            () => IsJiraBusy ? Task.CompletedTask : AddJiraAccountCommand.ExecuteAsync(null),
            CancelJira);

        // The shared state's changes reach the connect forms' errors, retry, and cancel.
        ActionState.PropertyChanged += (_, change) =>
        {
            // Errors, busy and retry all change which form shows feedback, so each of these
            // refreshes every provider's connect error and the retry flag.
            if (change.PropertyName is nameof(SettingsSaveState.ErrorMessage)
                                   or nameof(SettingsSaveState.IsSaving)
                                   or nameof(SettingsSaveState.CanRetry))
            {
                RaiseConnectFeedback();
            }
            if (change.PropertyName == nameof(SettingsSaveState.IsSaving))
            {
                OnPropertyChanged(nameof(IsConnecting));
                // CanCancelJira reads IsConnecting, so its command has to be told when the shared
                // busy flag moves.
                CancelJiraCommand.NotifyCanExecuteChanged();
            }
        };
    }

    /// <summary>Assigned by the settings shell, which owns the shared coordinator.</summary>
    public SettingsCommitCoordinator? Commits
    {
        get => _commits;
        // The task-automation page shares the same coordinator, so it is handed on whenever the
        // shell sets it.
        set { _commits = value; TaskAutomation.Commits = value; }
    }

    /// <summary>Assigned by the shell beside <see cref="Commits"/>.</summary>
    public SettingsEscapeHandlers? EscapeHandlers { get; set; }

    /// <summary>Whether this pane is the one the settings page shows. The shell sets it; left unset,
    /// the pane is standalone and its escape is always live.</summary>
    public Func<bool>? IsPaneShown { get; set; }

    /// <summary>The task automation settings whose Inbox filters and status rules sit on the account rows.</summary>
    public TaskAutomationSettingsViewModel TaskAutomation { get; }

    /// <summary>Assigned by the shell, which owns the navigation stack this pane lives in. Standalone,
    /// the pane closes nothing.</summary>
    public Action? RequestClose { get; set; }

    /// <summary>Closes the pane inside settings, dissolving it into the page.</summary>
    [RelayCommand]
    private void Close() => RequestClose?.Invoke();

    public AccountsProviderRowViewModel GitHub { get; }
    public AccountsProviderRowViewModel GitLab { get; }
    public AccountsProviderRowViewModel Jira { get; }
    public AccountsProviderRowViewModel AzureDevOps { get; }
    public AccountsProviderRowViewModel Linear { get; }
    public AccountsProviderRowViewModel YouTrack { get; }
    public IReadOnlyList<AccountsProviderRowViewModel> Providers { get; }

    /// <summary>What the inbox filter and task status sections need from the connected accounts —
    /// their id, their provider, and their label — whose single source is the accounts collection.</summary>
    public IEnumerable<AccountSettingsRowViewModel> AccountRows =>
        Providers.SelectMany(provider => provider.Accounts);

    /// <summary>Which provider is open, by its row's key — one at a time.</summary>
    [ObservableProperty]
    private string? selectedProviderKey;

    public bool HasProviderSelection => SelectedProviderKey is not null;

    /// <summary>Opens the chosen row and closes every other, dropping any add-another form left open
    /// on a closed row.</summary>
    partial void OnSelectedProviderKeyChanged(string? value)
    {
        // A scope warning belongs to the form it came from; switching rows retires it.
        ScopeWarning = null;
        foreach (var provider in Providers)
        {
            provider.IsExpanded = provider.Key == value;
            if (!provider.IsExpanded)
            {
                // Closing a row also drops its add-another form, so reopening the row shows its
                // list, not a stale form.
                provider.IsAddingAnother = false;
            }
        }
        OnPropertyChanged(nameof(HasProviderSelection));
    }

    /// <summary>One at a time, and a second tap closes the one open — the row is both the disclosure's
    /// control and the way shut, which is what the only visible control promises.</summary>
    [RelayCommand]
    private void SelectProvider(string key) =>
        SelectedProviderKey = string.Equals(SelectedProviderKey, key, StringComparison.Ordinal) ? null : key;

    private AccountsProviderRowViewModel? RowFor(string key) =>
        Providers.FirstOrDefault(p => p.Key == key);

    /// <summary>The provider a connect form key belongs to, for opening its token page.</summary>
    private static ProviderKind? KindForKey(string key) => key switch
    {
        "github" => ProviderKind.GitHub,
        "gitlab" => ProviderKind.GitLab,
        "jira" => ProviderKind.Jira,
        "ado" => ProviderKind.AzureDevOps,
        "linear" => ProviderKind.Linear,
        "youtrack" => ProviderKind.YouTrack,
        _ => null,
    };

    /// <summary>Which provider a row belongs to, as the connect form key that row opens.</summary>
    public static string? ProviderKeyFor(ProviderKind? kind) => kind switch
    {
        ProviderKind.GitHub => "github",
        ProviderKind.GitLab => "gitlab",
        ProviderKind.Jira => "jira",
        ProviderKind.AzureDevOps => "ado",
        ProviderKind.Linear => "linear",
        ProviderKind.YouTrack => "youtrack",
        _ => null,
    };

    /// <summary>A thread's own provider: the web provider when known, else the hint's.</summary>
    public static string? ProviderKeyFor(ProviderKind? webProvider, ProviderHint hint) =>
        ProviderKeyFor(webProvider ?? hint switch
        {
            ProviderHint.GitHub => ProviderKind.GitHub,
            ProviderHint.GitLab => ProviderKind.GitLab,
            ProviderHint.AzureDevOps => ProviderKind.AzureDevOps,
            _ => (ProviderKind?)null,
        });

    /// <summary>Which services walk a pull-request queue, so the verbs wear that noun.</summary>
    private static bool HasPullRequests(ProviderKind kind) =>
        kind is ProviderKind.GitHub or ProviderKind.GitLab or ProviderKind.AzureDevOps;

    /// <inheritdoc />
    public Task LoadAsync(CancellationToken cancellationToken = default) =>
        RunGuardedAsync(async () =>
    {
        await ReloadAccountsAsync(cancellationToken);
        await ReloadProblemsAsync(cancellationToken);

        // The look for accounts to connect runs once, in the background.
        if (!Found.HasLooked && !Found.IsLooking)
        {
            // Not awaited: the look runs in the background, and the guards keep a second page load
            // from starting another.
            Found.LookAsync();
        }
    });

    /// <summary>The accounts a look found, offered for connecting.</summary>
    public FoundAccountsViewModel Found { get; }

    /// <summary>The dialog's connect flow after its save took: reload the list, then name any missing
    /// scopes on the new account's row and start its sync — or, when the row is not there, reload the
    /// problem lines.</summary>
    private Task AfterFoundConnectedAsync(IntegrationAccountListItem saved) => (Commits ?? new()).CommitAsync(
        new SettingsSaveState(),
        () => Task.CompletedTask, // the dialog already saved the account
        SettingsRefresh.Inbox | SettingsRefresh.Accounts,
        refreshView: async () =>
        {
            // The dialog saved the account before this runs, so the body is empty and the refresh
            // does all the work; its own save state keeps the dialog's errors out of the page's
            // connect forms.
            await ReloadAccountsAsync();
            var row = AccountRows.FirstOrDefault(r => r.Id == saved.Id);
            if (row is not null)
            {
                row.Notice = ProviderTokenScopes.MissingScopesWarning(saved.Provider, saved.MissingScopes);
                // Issues only and loud: a failure on the first sync after connecting is shown
                // beside the new row.
                StartSync(row, allFeeds: false, quiet: false);
                return;
            }
            await ReloadProblemsAsync();
        });

    /// <summary>Reloads the accounts from the service and brings the rows and the task automation in
    /// step with them.</summary>
    private async Task ReloadAccountsAsync(CancellationToken cancellationToken = default)
    {
        using (var scope = _scopeFactory.CreateScope())
        {
            var accounts = await scope.ServiceProvider
                .GetRequiredService<IIntegrationAccountService>().ListAsync(cancellationToken);

            // Cleared and refilled in place, since the collection is get-only and bindings hold
            // this instance.
            Accounts.Clear();
            foreach (var account in accounts)
            {
                Accounts.Add(account);
            }
        }

        // Sync the rows against the fresh data instead of rebinding the collection: a reload's ids are
        // unchanged, so its rows keep standing rather than being rebuilt.
        SyncRows();

        // After SyncRows, because BindTaskAutomation walks the rows and a row added by this reload
        // needs its cards bound.
        await ReloadTaskAutomationAsync();
    }

    /// <summary>The task-automation half of a reload: reconcile when loaded, load otherwise, then bind
    /// the cards back to the rows by id.</summary>
    private async Task ReloadTaskAutomationAsync()
    {
        if (TaskAutomation.HasLoaded)
        {
            // Reconcile keeps the task-automation page's loaded state and edits; a full load only
            // happens the first time.
            try { await TaskAutomation.ReconcileAccountsAsync(); }
            catch (InvalidOperationException) { } // its page is between loads; its next load binds
        }
        else
        {
            await TaskAutomation.LoadAsync();
        }
        BindTaskAutomation();
    }

    private void BindTaskAutomation()
    {
        foreach (var row in AccountRows)
        {
            // Bound by id: a row with no group shows the load's failure in place of its cards.
            var group = TaskAutomation.AccountGroups.FirstOrDefault(g => g.AccountId == row.Id);
            row.InboxFilter = group?.InboxFilter;
            row.StatusRows = group?.StatusRows ?? Array.Empty<TaskAutomationSettingsRow>();
            row.FiltersError = row.InboxFilter is null
                ? TaskAutomation.InboxFiltersError ?? TaskAutomation.ErrorMessage ?? "Couldn't load the Inbox filters."
                : null;
            row.StatusError = row.StatusRows.Count == 0
                ? TaskAutomation.ErrorMessage ?? "Couldn't load the task status rules."
                : null;
        }
    }

    /// <summary>The task-automation face's shared retry: retries the Inbox filters once loaded, or the
    /// whole load otherwise.</summary>
    [RelayCommand]
    private async Task RetryTaskAutomationAsync()
    {
        if (TaskAutomation.HasLoaded)
        {
            await TaskAutomation.RetryInboxFiltersCommand.ExecuteAsync(null);
        }
        else
        {
            await TaskAutomation.LoadAsync();
        }
        BindTaskAutomation();
    }

    /// <summary>Brings each provider's rows into the accounts' order by moving existing ones, removing
    /// the gone ones, and adding only the new ones.</summary>
    private void SyncRows()
    {
        foreach (var provider in Providers)
        {
            var items = Accounts.Where(a => a.Provider == provider.Kind).ToList();

            // Removed from the end so the indexes of rows still to check do not shift; Detach runs
            // before removal so a gone row stops reacting.
            for (var i = provider.Accounts.Count - 1; i >= 0; i--)
            {
                if (!items.Any(item => item.Id == provider.Accounts[i].Id))
                {
                    provider.Accounts[i].Detach();
                    provider.Accounts.RemoveAt(i);
                }
            }

            // After removals each index i below items.Count is either filled by insert or by
            // moving the matching row; rows before i are already in order, so the loop leaves
            // exact order.
            for (var i = 0; i < items.Count; i++)
            {
                var existing = provider.Accounts.FirstOrDefault(row => row.Id == items[i].Id);
                if (existing is null)
                {
                    provider.Accounts.Insert(i, new AccountSettingsRowViewModel(items[i], this));
                }
                else
                {
                    existing.Update(items[i]);
                    var fromIndex = provider.Accounts.IndexOf(existing);
                    if (fromIndex != i)
                    {
                        provider.Accounts.Move(fromIndex, i);
                    }
                }
            }
        }

        // Problems are reapplied on every row sync, since new rows start with none and each row's
        // lines are matched by account id.
        ApplyProblems();
    }

    public async Task ReloadProblemsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            _problems = await scope.ServiceProvider
                .GetRequiredService<IAccountSyncProblemReader>()
                .ListSyncProblemsAsync(cancellationToken);
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            // A read failure leaves the problems the page already shows standing, and the next load
            // retries. Cancellation stays loud, as the load is.
            return;
        }
        ApplyProblems();
    }

    /// <summary>Reloads only the problem lines the attention line is built from.</summary>
    public Task LoadAttentionAsync(CancellationToken cancellationToken = default) =>
        ReloadProblemsAsync(cancellationToken);

    /// <summary>Pins each row's problem lines to the data last read, so tense and age are one reading.</summary>
    private void ApplyProblems()
    {
        // One reading of the clock for every row, so ages shown side by side are computed from the
        // same moment.
        var now = Now;
        foreach (var row in AccountRows)
        {
            row.ApplyProblems(_problems.Where(p => p.AccountId == row.Id).ToList(), now);
        }

        foreach (var provider in Providers)
        {
            provider.Refresh();
        }

        // The page's one grip names the attention it found, so it wakes when that answer changes.
        OnPropertyChanged(nameof(NeedsAttention));
        OnPropertyChanged(nameof(AttentionTitle));
        OnPropertyChanged(nameof(AttentionDetail));
        OnPropertyChanged(nameof(AttentionAccessibleName));
    }

    /// <summary>Every problem the last read found that needs the user.</summary>
    private IEnumerable<AccountSyncProblemInfo> AttentionProblems =>
        _problems.Where(p => AccountProblemLines.NeedsAttention(p.Kind));

    /// <summary>The one account the top grip names — in a fixed order, so a reload that turns up a
    /// second never swaps the link under a cursor already on it.</summary>
    private AccountSyncProblemInfo? FirstAttention =>
        AttentionProblems.OrderBy(p => p.Provider)
            .ThenBy(p => p.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(p => p.Kind)
            .FirstOrDefault();

    /// <summary>
    /// Counts distinct accounts, not problems, minus the one named: two problems on one account
    /// with none elsewhere gives zero, three accounts with problems gives two.
    /// </summary>
    private int OtherAccountsNeedingAttention =>
        Math.Max(0, AttentionProblems.Select(p => p.AccountId).Distinct().Count() - 1);

    /// <summary>Whether an account has stopped being able to talk to its provider.</summary>
    public bool NeedsAttention => FirstAttention is not null;

    /// <summary>What the grip is for. Null when nothing needs the user.</summary>
    public string? AttentionTitle => NeedsAttention ? "Accounts need you" : null;

    /// <summary>The line naming the foremost account's trouble and how many more accounts need the user.</summary>
    public string? AttentionDetail
    {
        get
        {
            var problem = FirstAttention;
            if (problem is null)
            {
                return null;
            }

            var provider = AccountProblemLines.ProviderName(problem.Provider);
            // A rejected credential reads as a refused token; every other attention kind reads as
            // denied access.
            var who = problem.Kind == AccountSyncProblemKind.TokenRefused
                ? $"{provider} refused {problem.DisplayName}’s token at the last sync"
                : $"{provider} denied {problem.DisplayName} access at the last sync";
            var others = OtherAccountsNeedingAttention;
            return others == 0 ? $"{who}."
                : $"{who}, and {others} more {(others == 1 ? "account needs" : "accounts need")} you.";
        }
    }

    /// <summary>Spoken text, naming what the sighted reader sees in the same position:
    /// the status in words and the count in the same order, never a glyph or a bare number.</summary>
    public string? AttentionAccessibleName
    {
        get
        {
            var problem = FirstAttention;
            if (problem is null)
            {
                // With nothing to report, the spoken name is the section's plain name rather than
                // null.
                return "Accounts";
            }

            var provider = AccountProblemLines.ProviderName(problem.Provider);
            var who = problem.Kind == AccountSyncProblemKind.TokenRefused
                ? $"Accounts. Needs you: {provider} refused a token at the last sync"
                : $"Accounts. Needs you: {provider} denied access at the last sync";
            var others = OtherAccountsNeedingAttention;
            return others == 0 ? who : $"{who}, and {others} more {(others == 1 ? "account" : "accounts")}";
        }
    }

    /// <summary>Opens or closes one panel on one account row; only one panel opens at a time, so
    /// opening one closes every other row's.</summary>
    internal void TogglePanel(AccountSettingsRowViewModel row, AccountPanel panel)
    {
        // Decided before the loop so a second tap on an open panel closes it; every other row's
        // panel closes either way.
        var next = row.OpenPanel == panel ? AccountPanel.None : panel;
        foreach (var other in AccountRows)
        {
            if (other != row)
            {
                other.OpenPanel = AccountPanel.None;
            }
        }
        row.OpenPanel = next;
    }

    /// <summary>Reveals the face an exit names: its provider's row open to its account list, and — for
    /// a panel anchor — the named account's panel open, or failing it the account a failed save
    /// recorded, a row with that panel open, or the first row. False when there is nothing to show.</summary>
    public bool PrepareReveal(string anchor, Guid? accountId = null)
    {
        var panel = anchor switch
        {
            InboxFiltersAnchor => AccountPanel.Filters,
            TaskStatusAnchor => AccountPanel.TaskStatus,
            _ => AccountPanel.None,
        };

        // The account the exit names.
        var account = accountId is { } id ? AccountRows.FirstOrDefault(r => r.Id == id) : null;

        // An anchor that names no panel is only honoured when it is the Accounts anchor; an
        // unknown anchor reveals nothing.
        if (panel == AccountPanel.None)
        {
            // A bare Accounts anchor: open its provider's disclosure to the account the exit names.
            // An exit naming an account that is gone reveals nothing.
            if (anchor != AccountsAnchor || (accountId is not null && account is null))
            {
                return false;
            }
            if (account is not null)
            {
                SelectedProviderKey = ProviderKeyFor(account.Provider);
            }
            return true;
        }

        // The recorded fallback serves this reveal only; discard it either way.
        var pending = _revealAccount;
        _revealAccount = null;
        account ??= pending is { } recorded ? AccountRows.FirstOrDefault(r => r.Id == recorded) : null;

        // Without a named or recorded account, a row already showing this panel is kept, else the
        // first row; with no rows at all there is nothing to reveal.
        account ??= AccountRows.FirstOrDefault(r => r.OpenPanel == panel)
               ?? AccountRows.FirstOrDefault();
        if (account is null)
        {
            return false;
        }

        // Open its provider's disclosure and the named account's panel; close every other account's panel.
        SelectedProviderKey = ProviderKeyFor(account.Provider);
        foreach (var other in AccountRows)
        {
            if (other != account)
            {
                other.OpenPanel = AccountPanel.None;
            }
        }
        account.OpenPanel = panel;
        return true;
    }

    /// <summary>Which face a failed save should anchor on: the accounts section for the page's own
    /// and the rows' operations, the Inbox filters or task status section for a task-automation save,
    /// recording that save's account for the reveal. Null means there is no face worth searching for.</summary>
    public string? FailureAnchorFor(SettingsSaveState state)
    {
        // The page's shared connect state maps to Accounts without recording an account, so a
        // reveal opens no panel.
        if (ReferenceEquals(state, ActionState))
        {
            return AccountsAnchor;
        }

        foreach (var row in AccountRows)
        {
            if (ReferenceEquals(state, row.ActionState)
                || ReferenceEquals(state, row.ReplaceState)
                || ReferenceEquals(state, row.SyncState))
            {
                return AccountsAnchor;
            }
        }

        var inboxRow = TaskAutomation.InboxFilterRows.FirstOrDefault(r => ReferenceEquals(r.SaveState, state));
        if (inboxRow is not null)
        {
            // Recorded for the next PrepareReveal only, which picks this account over the first
            // row.
            _revealAccount = inboxRow.AccountId;
            return InboxFiltersAnchor;
        }

        var statusRow = TaskAutomation.Rows.FirstOrDefault(r => ReferenceEquals(r.SaveState, state));
        if (statusRow is not null)
        {
            _revealAccount = statusRow.AccountId;
            return TaskStatusAnchor;
        }

        return null;
    }

    // The face's escape: live only while this pane is shown, and declining to the shell's close when
    // there is nothing of the pane's to dismiss.
    private IDisposable? RegisterEscape(Func<bool> tryCancel) =>
        EscapeHandlers?.Register(() => (IsPaneShown?.Invoke() ?? true) && tryCancel());

    /// <summary>Cancels the detached checks: the Jira deployment lookup, a Jira verify in flight, and
    /// every token replacement still verifying. True when a verify was cancelled.</summary>
    public bool CancelPendingChecks()
    {
        var canceled = false;

        // The deployment lookup is cancelled but not counted: only stopped verifies make the
        // result true.
        _jiraDetect?.Cancel();

        if (JiraPhase == JiraConnectPhase.Verifying
            && _jiraVerify is { } verify)
        {
            verify.Cancel();
            canceled = true;
        }

        foreach (var row in AccountRows)
        {
            if (row.IsReplaceBusy && row.ReplaceCancellation is { } replace)
            {
                replace.Cancel();
                canceled = true;
            }
        }

        return canceled;
    }

    /// <summary>True when any field holds text that would be lost by a discard: a provider's own token,
    /// a prefilled field changed from its baseline, a replace panel's text, or a task-automation
    /// page's edits.</summary>
    public bool HasPendingTextChanges =>
        new[] { GitHubPat, GitLabPat, AzureDevOpsPat, JiraApiToken, LinearApiKey, YouTrackToken }
                .Any(x => !string.IsNullOrWhiteSpace(x))
            || FormFields().Any(entry => entry.Value != _formBaselines.GetValueOrDefault(entry.Key, string.Empty))
            || AccountRows.Any(row => row.HasPendingText)
            || TaskAutomation.HasPendingTextChanges;

    /// <summary>Clears every connect form, every replace panel, and the task automation's unsaved
    /// edits.</summary>
    public void DiscardTextChanges()
    {
        foreach (var key in new[] { "github", "gitlab", "ado", "jira", "linear", "youtrack" })
        {
            DiscardProviderForm(key);
        }

        foreach (var row in AccountRows)
        {
            row.DiscardReplace();
        }

        TaskAutomation.DiscardTextChanges();

        // Settled open field-side too: a later wizard open over that row would reopen the text.
        foreach (var row in TaskAutomation.InboxFilterRows)
        {
            row.IsTypingName = false;
        }
    }

    /// <summary>Settles one provider's connect form to its opening state: its token cleared, its
    /// prefilled fields back to their baselines, and its errors and the scope warning retired.</summary>
    [RelayCommand]
    public void DiscardProviderForm(string key)
    {
        // The scope warning is shared by every form, so discarding any one form retires it.
        ScopeWarning = null;

        switch (key)
        {
            case "github":
                GitHubPat = string.Empty;
                GitHubBaseUrl = Baseline(nameof(GitHubBaseUrl));
                GitHubTokenError = null;
                break;
            case "gitlab":
                GitLabPat = string.Empty;
                GitLabBaseUrl = Baseline(nameof(GitLabBaseUrl));
                GitLabTokenError = null;
                break;
            case "ado":
                AzureDevOpsPat = string.Empty;
                AzureDevOpsOrgUrl = Baseline(nameof(AzureDevOpsOrgUrl));
                AzureDevOpsTokenError = null;
                AzureDevOpsOrgUrlError = null;
                break;
            case "jira":
                JiraApiToken = string.Empty;
                JiraEmail = Baseline(nameof(JiraEmail));
                JiraSiteUrl = Baseline(nameof(JiraSiteUrl));
                JiraTokenError = null;
                JiraEmailError = null;
                JiraSiteError = null;
                JiraFormError = null;
                break;
            case "linear":
                LinearApiKey = string.Empty;
                LinearKeyError = null;
                break;
            case "youtrack":
                YouTrackToken = string.Empty;
                YouTrackBaseUrl = Baseline(nameof(YouTrackBaseUrl));
                YouTrackTokenError = null;
                YouTrackUrlError = null;
                break;
        }

        OnPropertyChanged(nameof(HasPendingTextChanges));
    }

    /// <summary>The recorded opening value of a prefilled connect field, or empty.</summary>
    private string Baseline(string field) => _formBaselines.GetValueOrDefault(field, string.Empty);

    /// <summary>Every prefilled connect field with its current value, keyed by the name the baselines
    /// use.</summary>
    private IReadOnlyDictionary<string, string> FormFields() => new Dictionary<string, string>
    {
        [nameof(GitHubBaseUrl)] = GitHubBaseUrl,
        [nameof(GitLabBaseUrl)] = GitLabBaseUrl,
        [nameof(AzureDevOpsOrgUrl)] = AzureDevOpsOrgUrl,
        [nameof(JiraEmail)] = JiraEmail,
        [nameof(JiraSiteUrl)] = JiraSiteUrl,
        [nameof(YouTrackBaseUrl)] = YouTrackBaseUrl,
    };

    /// <summary>Whether a connect is committing.</summary>
    public bool IsConnecting => ActionState.IsSaving;

    /// <summary>The GitHub connect form's keys: the PAT field's Enter connects, Escape backs out. This
    /// is the model the other five adopt.</summary>
    public SettingsFormKeys GitHubFormKeys { get; }

    public SettingsFormKeys GitLabFormKeys { get; }

    /// <summary>Jira's keys stay live while it verifies, and its Enter does nothing while the form is
    /// busy; Escape runs <see cref="CancelJira"/>.</summary>
    public SettingsFormKeys JiraFormKeys { get; }
    public SettingsFormKeys AzureDevOpsFormKeys { get; }
    public SettingsFormKeys LinearFormKeys { get; }
    public SettingsFormKeys YouTrackFormKeys { get; }

    private SettingsFormKeys FormKeys(string key, Func<Task> connect) => new(
        () => RowFor(key)?.ShowConnectForm ?? false,
        () => IsConnecting ? Task.CompletedTask : connect(),
        () => CancelForm(key));

    /// <summary>Discards and closes one provider's connect form. A form whose save is still
    /// committing keeps its cancel out.</summary>
    [RelayCommand]
    private void CancelForm(string key)
    {
        // Only the provider whose save is committing keeps its form; another provider's form
        // discards and closes even during that commit.
        if (IsConnecting && key == _connectingKey)
        {
            return;
        }

        DiscardProviderForm(key);
        CloseForm(key);
    }

    /// <summary>Closes a row's connect form: a connected row only drops its add-another form, while a
    /// row with no accounts closes its disclosure.</summary>
    private void CloseForm(string key)
    {
        var provider = RowFor(key);
        if (provider is null)
        {
            return;
        }

        // A connected stack's form is an addition, and dismissing an addition never costs the list its
        // disclosure — only an empty stack, whose form stands alone.
        if (provider.IsConnected)
        {
            provider.IsAddingAnother = false;
        }
        else if (SelectedProviderKey == key)
        {
            SelectedProviderKey = null;
        }
    }

    private void RaiseConnectFeedback()
    {
        OnPropertyChanged(nameof(GitHubConnectError));
        OnPropertyChanged(nameof(GitLabConnectError));
        OnPropertyChanged(nameof(JiraConnectError));
        OnPropertyChanged(nameof(AzureDevOpsConnectError));
        OnPropertyChanged(nameof(LinearConnectError));
        OnPropertyChanged(nameof(YouTrackConnectError));
        OnPropertyChanged(nameof(CanRetryConnect));
    }

    /// <summary>The shared feedback, shown only under the provider whose attempt produced it — a
    /// spent-token problem must not travel into the sibling form the user switches to.</summary>
    private string? ConnectErrorFor(string key) => _connectingKey == key ? ActionState.ErrorMessage : null;

    public string? GitHubConnectError => ConnectErrorFor("github");
    public string? GitLabConnectError => ConnectErrorFor("gitlab");

    /// <summary>An open Jira form's own verdict first, whatever attempt wrote the shared state.</summary>
    public string? JiraConnectError => JiraFormError ?? ConnectErrorFor("jira");
    public string? AzureDevOpsConnectError => ConnectErrorFor("ado");
    public string? LinearConnectError => ConnectErrorFor("linear");
    public string? YouTrackConnectError => ConnectErrorFor("youtrack");
    public bool CanRetryConnect => ActionState.CanRetry;

    private string? _scopeWarningKey;

    /// <summary>The soft scope-mismatch warning, shown only in the provider whose save surfaced it.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GitHubScopeWarning), nameof(GitLabScopeWarning))]
    private string? scopeWarning;

    public string? GitHubScopeWarning => _scopeWarningKey == "github" ? ScopeWarning : null;
    public string? GitLabScopeWarning => _scopeWarningKey == "gitlab" ? ScopeWarning : null;

    /// <summary>Opens the page where the provider's token is made, aimed at the address its form holds.</summary>
    [RelayCommand]
    private async Task OpenTokenPageAsync(string providerKey)
    {
        if (KindForKey(providerKey) is not { } kind)
        {
            return;
        }

        var url = kind switch
        {
            ProviderKind.GitHub => ProviderTokenPages.For(kind, GitHubBaseUrl),
            ProviderKind.GitLab => ProviderTokenPages.For(kind, GitLabBaseUrl),
            ProviderKind.AzureDevOps => ProviderTokenPages.For(kind, AzureDevOpsOrgUrl),
            ProviderKind.Jira => ProviderTokenPages.Jira(JiraSiteUrl, JiraDeployment),
            ProviderKind.YouTrack => ProviderTokenPages.For(kind, YouTrackBaseUrl),
            _ => ProviderTokenPages.For(kind, null),
        };
        // Opens the page for the address the form holds now, so a self-hosted address typed before
        // clicking is used.
        await OpenUrlAsync(url);
    }

    [RelayCommand]
    private Task OpenGitHubFineGrainedTokenPageAsync() =>
        OpenUrlAsync(ProviderTokenPages.GitHubFineGrained(GitHubBaseUrl));

    [RelayCommand]
    private Task OpenProblemLinkAsync(AccountProblemLine? line) =>
        line?.LinkUrl is { } url ? OpenUrlAsync(url) : Task.CompletedTask;

    private async Task OpenUrlAsync(string url)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IFilesystemOpener>()
                .OpenUrlAsync(url, CancellationToken.None);
        }
        catch
        {
            // A link that would not open leaves the page as it was.
        }
    }

    /// <summary>Runs one provider's connect through the shared coordinator: saves the account, clears
    /// the submitted token, records the submitted fields as the form's new baselines, and shows any
    /// missing-scope warning in that provider's form. Afterwards the accounts reload and, when asked,
    /// the new account's issues sync; otherwise the problem lines reload.</summary>
    private Task ConnectAsync(
        string key,
        Func<IIntegrationAccountService, Task<IntegrationAccountListItem>> persist,
        Action clearSubmittedToken,
        IReadOnlyDictionary<string, string> submittedFields,
        bool syncIssues)
    {
        IntegrationAccountListItem? saved = null;
        ScopeWarning = null;
        // Set before the commit so the shared error shows only under this provider's form, and
        // raised at once so another form's stale error leaves its place.
        _connectingKey = key;
        RaiseConnectFeedback();

        // With no shell-assigned coordinator, a fresh one runs this commit alone; the connect
        // still saves and refreshes, but shares no state with other settings panes.
        return (Commits ?? new()).CommitAsync(ActionState, async () =>
        {
            using (var scope = _scopeFactory.CreateScope())
            {
                // The token clears and the baselines move only after persist returns; a failed
                // save leaves every field as it was for a retry.
                saved = await persist(scope.ServiceProvider.GetRequiredService<IIntegrationAccountService>());
                clearSubmittedToken();
                foreach (var field in submittedFields)
                {
                    // The submitted prefilled values become the new baselines, so the discard
                    // check does not count an address the user just connected with as unsaved
                    // text.
                    _formBaselines[field.Key] = field.Value;
                }
                OnPropertyChanged(nameof(HasPendingTextChanges));

                var row = RowFor(key);
                var warning = ProviderTokenScopes.MissingScopesWarning(saved.Provider, saved.MissingScopes);
                if (warning is not null)
                {
                    // The form stays open beside the warning, so the user can add a fuller token.
                    _scopeWarningKey = key;
                    ScopeWarning = warning;
                    if (row is not null)
                    {
                        row.IsAddingAnother = true;
                    }
                }
                else if (row is not null)
                {
                    row.IsAddingAnother = false;
                }
            }
        }, SettingsRefresh.Inbox | SettingsRefresh.Accounts,
            refreshView: async () =>
            {
                await ReloadAccountsAsync();
                // Only connects that ask for a sync start one; the others, and any account whose
                // row did not appear after reload, reload the problem lines instead.
                if (syncIssues && saved is not null)
                {
                    var row = AccountRows.FirstOrDefault(r => r.Id == saved.Id);
                    if (row is not null)
                    {
                        StartSync(row, allFeeds: false, quiet: false);
                        return;
                    }
                }
                await ReloadProblemsAsync();
            });
    }

    [RelayCommand]
    private Task AddGitHubPatAsync()
    {
        if (string.IsNullOrWhiteSpace(GitHubPat))
        {
            GitHubTokenError = "Enter a GitHub personal access token.";
            return Task.CompletedTask;
        }

        var submittedPat = GitHubPat;
        var submittedBaseUrl = GitHubBaseUrl;
        // GitHub accepts an empty address as the public service, passed as null; Azure DevOps and
        // YouTrack below require theirs.
        return ConnectAsync("github",
            svc => svc.AddGitHubPatAsync(submittedPat.Trim(),
                string.IsNullOrWhiteSpace(submittedBaseUrl) ? null : submittedBaseUrl.Trim(), CancellationToken.None),
            () =>
            {
                // Cleared only if the field still holds the submitted token, so text typed during
                // the commit is not lost.
                if (GitHubPat == submittedPat)
                {
                    GitHubPat = string.Empty;
                }
            },
            new Dictionary<string, string> { [nameof(GitHubBaseUrl)] = submittedBaseUrl },
            syncIssues: true);
    }

    [RelayCommand]
    private Task AddAzureDevOpsPatAsync()
    {
        AzureDevOpsOrgUrlError = string.IsNullOrWhiteSpace(AzureDevOpsOrgUrl)
            ? "Enter the organization address, like https://dev.azure.com/your-org." : null;
        AzureDevOpsTokenError = string.IsNullOrWhiteSpace(AzureDevOpsPat)
            ? "Enter an Azure DevOps personal access token." : null;
        if (AzureDevOpsOrgUrlError is not null || AzureDevOpsTokenError is not null)
        {
            return Task.CompletedTask;
        }

        var submittedPat = AzureDevOpsPat;
        var submittedOrgUrl = AzureDevOpsOrgUrl;
        return ConnectAsync("ado",
            svc => svc.AddAzureDevOpsPatAsync(submittedPat.Trim(), submittedOrgUrl.Trim(), CancellationToken.None),
            () =>
            {
                if (AzureDevOpsPat == submittedPat)
                {
                    AzureDevOpsPat = string.Empty;
                }
            },
            new Dictionary<string, string> { [nameof(AzureDevOpsOrgUrl)] = submittedOrgUrl },
            syncIssues: false);
    }

    [RelayCommand]
    private Task AddGitLabPatAsync()
    {
        if (string.IsNullOrWhiteSpace(GitLabPat))
        {
            GitLabTokenError = "Enter a GitLab personal access token.";
            return Task.CompletedTask;
        }

        var submittedPat = GitLabPat;
        var submittedBaseUrl = GitLabBaseUrl;
        return ConnectAsync("gitlab",
            svc => svc.AddGitLabPatAsync(submittedPat.Trim(),
                string.IsNullOrWhiteSpace(submittedBaseUrl) ? null : submittedBaseUrl.Trim(), CancellationToken.None),
            () =>
            {
                if (GitLabPat == submittedPat)
                {
                    GitLabPat = string.Empty;
                }
            },
            new Dictionary<string, string> { [nameof(GitLabBaseUrl)] = submittedBaseUrl },
            syncIssues: false);
    }

    [RelayCommand]
    private Task AddLinearAccountAsync()
    {
        if (string.IsNullOrWhiteSpace(LinearApiKey))
        {
            LinearKeyError = "Enter a Linear personal API key.";
            return Task.CompletedTask;
        }

        var submittedKey = LinearApiKey;
        return ConnectAsync("linear",
            svc => svc.AddLinearAccountAsync(submittedKey.Trim(), CancellationToken.None),
            () =>
            {
                if (LinearApiKey == submittedKey)
                {
                    LinearApiKey = string.Empty;
                }
            },
            new Dictionary<string, string>(),
            syncIssues: true);
    }

    [RelayCommand]
    private Task AddYouTrackAccountAsync()
    {
        YouTrackUrlError = string.IsNullOrWhiteSpace(YouTrackBaseUrl)
            ? "Enter your YouTrack address, like https://your-domain.youtrack.cloud." : null;
        YouTrackTokenError = string.IsNullOrWhiteSpace(YouTrackToken)
            ? "Enter a YouTrack permanent token." : null;
        if (YouTrackUrlError is not null || YouTrackTokenError is not null)
        {
            return Task.CompletedTask;
        }

        var submittedToken = YouTrackToken;
        var submittedBaseUrl = YouTrackBaseUrl;
        return ConnectAsync("youtrack",
            svc => svc.AddYouTrackAccountAsync(submittedToken.Trim(), submittedBaseUrl.Trim(), CancellationToken.None),
            () =>
            {
                if (YouTrackToken == submittedToken)
                {
                    YouTrackToken = string.Empty;
                }
            },
            new Dictionary<string, string> { [nameof(YouTrackBaseUrl)] = submittedBaseUrl },
            syncIssues: true);
    }

    /// <summary>Every form's prefilled values as its last connect submitted them: the discard check
    /// only counts text that differs from what the field already held.</summary>
    private readonly Dictionary<string, string> _formBaselines = new(StringComparer.Ordinal);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingTextChanges))]
    private string gitHubPat = string.Empty;

    /// <summary>Leave empty for github.com; set both for GitHub Enterprise Server.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingTextChanges))]
    private string gitHubBaseUrl = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingTextChanges))]
    private string azureDevOpsPat = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingTextChanges))]
    private string azureDevOpsOrgUrl = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingTextChanges))]
    private string gitLabPat = string.Empty;

    /// <summary>Leave empty for gitlab.com; set both for a self-hosted GitLab instance.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingTextChanges))]
    private string gitLabBaseUrl = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingTextChanges))]
    private string jiraEmail = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingTextChanges))]
    private string jiraApiToken = string.Empty;

    /// <summary>The Jira site address; a change clears its error and asks again which deployment
    /// answers there.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingTextChanges), nameof(JiraDeployment),
        nameof(JiraKindLabel), nameof(IsJiraCloud), nameof(JiraTokenLabel),
        nameof(JiraTokenLinkText), nameof(JiraTokenHint))]
    private string jiraSiteUrl = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingTextChanges))]
    private string linearApiKey = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingTextChanges))]
    private string youTrackBaseUrl = string.Empty;

    /// <summary>A YouTrack permanent token, pasted once like every other secret here.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingTextChanges))]
    private string youTrackToken = string.Empty;

    // Each field's error is cleared as the user types, so a stale complaint never sits over fixed input.
    partial void OnGitHubPatChanged(string value) => GitHubTokenError = null;

    partial void OnAzureDevOpsPatChanged(string value) => AzureDevOpsTokenError = null;

    partial void OnAzureDevOpsOrgUrlChanged(string value) => AzureDevOpsOrgUrlError = null;

    partial void OnGitLabPatChanged(string value) => GitLabTokenError = null;

    partial void OnJiraEmailChanged(string value) => JiraEmailError = null;

    partial void OnJiraApiTokenChanged(string value) => JiraTokenError = null;

    partial void OnJiraSiteUrlChanged(string value)
    {
        JiraSiteError = null;
        _detectedJira = null;
        _jiraDetect?.Cancel();
        // The new source is kept before the lookup starts, so the next keystroke's Cancel reaches
        // this lookup; the detected kind is dropped first, so the heuristic answers until a lookup
        // for this address returns.
        var detect = _jiraDetect = new CancellationTokenSource();
        // Fire-and-forget: the lookup catches every exception itself, so nothing reaches an
        // unobserved task.
        _ = DetectJiraDeploymentAsync(value, detect.Token);
    }

    partial void OnLinearApiKeyChanged(string value) => LinearKeyError = null;

    partial void OnYouTrackBaseUrlChanged(string value) => YouTrackUrlError = null;

    partial void OnYouTrackTokenChanged(string value) => YouTrackTokenError = null;

    /// <summary>Cleared as the user types, so a stale complaint never sits over fixed input.</summary>
    [ObservableProperty]
    private string? gitHubTokenError;

    [ObservableProperty]
    private string? gitLabTokenError;

    [ObservableProperty]
    private string? azureDevOpsOrgUrlError;

    [ObservableProperty]
    private string? azureDevOpsTokenError;

    [ObservableProperty]
    private string? linearKeyError;

    [ObservableProperty]
    private string? youTrackUrlError;

    [ObservableProperty]
    private string? youTrackTokenError;

    [ObservableProperty]
    private string? jiraSiteError;

    [ObservableProperty]
    private string? jiraEmailError;

    [ObservableProperty]
    private string? jiraTokenError;

    /// <summary>The Jira form's own verdict for a failure that belongs to no single field.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(JiraConnectError))]
    private string? jiraFormError;

    private CancellationTokenSource? _jiraVerify;

    /// <summary>Where the Jira connect stands: Idle is the form's quiet state; Verifying is the
    /// check in flight, which Cancel stops; Saving is the verified account's one write.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsJiraBusy), nameof(IsJiraVerifying),
        nameof(IsJiraSaving), nameof(JiraConnectLabel), nameof(JiraStatusText), nameof(CanCancelJira))]
    [NotifyCanExecuteChangedFor(nameof(CancelJiraCommand))]
    private JiraConnectPhase jiraPhase = JiraConnectPhase.Idle;
    private string? _jiraAskedHost;

    /// <summary>The hint under the token field — a helper the screen reader says before the error, so
    /// ordinary guidance is not written as a correction.</summary>
    public const string JiraVerifyHelper = "Cancel stops the check. Nothing is saved until Jira answers.";

    /// <summary>The deployment the address is detected or guessed to be: null while the address names
    /// neither.</summary>
    public JiraDeploymentKind? JiraDeployment => _detectedJira ?? JiraDeploymentHint.FromHost(JiraSiteUrl);

    /// <summary>The deployment's name where this form speaks it in words.</summary>
    public string? JiraKindLabel => JiraDeployment switch
    {
        JiraDeploymentKind.Cloud => "Jira Cloud",
        JiraDeploymentKind.SelfHosted => "Jira Data Center",
        _ => null,
    };

    public bool IsJiraCloud => JiraDeployment != JiraDeploymentKind.SelfHosted;

    public string JiraTokenLabel => IsJiraCloud ? "API token" : "Access token";
    public string JiraTokenLinkText => IsJiraCloud ? "Create an API token ↗" : "Open your Jira tokens ↗";

    public string JiraTokenHint => IsJiraCloud
        ? "Pick “Create API token”, not the one with scopes."
        : "A personal access token from your Jira profile.";

    public bool IsJiraBusy => JiraPhase != JiraConnectPhase.Idle;
    public bool IsJiraVerifying => JiraPhase == JiraConnectPhase.Verifying;
    public bool IsJiraSaving => JiraPhase == JiraConnectPhase.Saving;

    /// <summary>The resting label names the thing the button does; the busy labels name the phase.</summary>
    public string JiraConnectLabel => JiraPhase switch
    {
        JiraConnectPhase.Verifying => "Verifying…",
        JiraConnectPhase.Saving => "Saving account…",
        _ => "Connect Jira",
    };

    /// <summary>Who is being asked, as the host alone. Null outside Verifying; "Jira" when the address
    /// did not parse.</summary>
    public string? JiraStatusText =>
        IsJiraVerifying ? "Asking " + (_jiraAskedHost ?? "Jira") + "…" : null;

    /// <summary>
    /// Cancel is refused while the verified account saves, and while the shared connect is
    /// committing for Jira; a commit for another provider does not block it.
    /// </summary>
    public bool CanCancelJira =>
        JiraPhase != JiraConnectPhase.Saving
        && (!IsConnecting || _connectingKey != "jira");

    /// <summary>Waits out a pause under the typed address and then asks which product answers there.
    /// An answer for an address the user has since typed over, or a cancelled lookup, changes nothing.</summary>
    private async Task DetectJiraDeploymentAsync(string site, CancellationToken cancellationToken)
    {
        try
        {
            // Without a guess there is nothing to look at.
            if (JiraDeploymentHint.FromHost(site) is null)
            {
                return;
            }

            // The debounce: a keystroke burst should cost one question, not one per key.
            if (JiraDetectDelay > TimeSpan.Zero)
            {
                await Task.Delay(JiraDetectDelay, cancellationToken);
            }

            JiraDeploymentKind? detected;
            using (var scope = _scopeFactory.CreateScope())
            {
                detected = await scope.ServiceProvider.GetRequiredService<IIntegrationAccountService>()
                    .DetectJiraDeploymentAsync(site, cancellationToken);

                // Only an answer for the address still typed, from a lookup not cancelled, counts.
                if (cancellationToken.IsCancellationRequested
                    || !string.Equals(site, JiraSiteUrl, StringComparison.Ordinal))
                {
                    return;
                }

                // A null answer keeps the heuristic's guess from JiraDeploymentHint rather than
                // clearing it.
                if (detected is null)
                {
                    return;
                }

                // These raises repeat the ones JiraSiteUrl's attributes make, since the detected
                // value changes what every Jira label derives from without the address changing.
                _detectedJira = detected;
                OnPropertyChanged(nameof(JiraDeployment));
                OnPropertyChanged(nameof(JiraKindLabel));
                OnPropertyChanged(nameof(IsJiraCloud));
                OnPropertyChanged(nameof(JiraTokenLabel));
                OnPropertyChanged(nameof(JiraTokenLinkText));
                OnPropertyChanged(nameof(JiraTokenHint));
            }
        }
        catch (Exception)
        {
            // The hint stays the heuristic's own answer.
        }
    }

    /// <summary>Verify before persist: the fields are checked, the account is verified against the
    /// site — which Cancel or Escape stops — and only a verified account is saved through the shared
    /// connect.</summary>
    [RelayCommand]
    private async Task AddJiraAccountAsync()
    {
        // Enter and the button both reach this command; a second call during verify or save
        // returns, so one form never has two verifications or two saves in flight.
        if (IsJiraBusy)
        {
            return;
        }

        // Trimmed values are checked and sent, while the untrimmed field text is what the save
        // later compares against when clearing the token.
        var site = JiraSiteUrl.Trim();
        var email = JiraEmail.Trim();
        var token = JiraApiToken.Trim();

        JiraFormError = null;
        JiraSiteError = site.Length == 0 ? "Enter your Jira site address."
            : !IsHttpAddress(site) ? "Enter the full address, starting with https://." : null;
        JiraEmailError = email.Length == 0 ? "Enter the email on your Jira account." : null;
        JiraTokenError = token.Length == 0
            ? (IsJiraCloud ? "Enter an API token." : "Enter an access token.") : null;

        // The field errors judge the fields, not a fetch, so nothing is asked while one stands.
        if (JiraSiteError is not null || JiraEmailError is not null || JiraTokenError is not null)
        {
            return;
        }

        ScopeWarning = null;
        // Each attempt has its own source; the escape handler and CancelPendingChecks reach it
        // through _jiraVerify, which the finally clears only when it still holds this attempt's
        // source.
        var verify = new CancellationTokenSource();
        _jiraVerify = verify;
        // Host alone, so the status line never speaks a path or query; an address that does not
        // parse reads as "Jira".
        _jiraAskedHost = Uri.TryCreate(site, UriKind.Absolute, out var parsed) ? parsed.Host : null;

        // Escape is claimed only while verifying; during saving or idle it returns false so the
        // shell's own escape can act.
        var escape = RegisterEscape(() =>
        {
            if (JiraPhase != JiraConnectPhase.Verifying)
            {
                return false;
            }

            verify.Cancel();
            return true;
        });

        try
        {
            // Set inside the outer try so the escape handler registered above is disposed on every
            // exit, including a throw while setting the phase.
            JiraPhase = JiraConnectPhase.Verifying;

            JiraAccountVerification verification;
            try
            {
                using var scope = _scopeFactory.CreateScope();
                verification = await scope.ServiceProvider.GetRequiredService<IIntegrationAccountService>()
                    .VerifyJiraAccountAsync(email, token, site, verify.Token);
            }
            catch (OperationCanceledException) when (verify.IsCancellationRequested)
            {
                // The operation's result, not an error: no refusal text over the form, which the user
                // is back in to try again.
                JiraPhase = JiraConnectPhase.Idle;
                return;
            }
            catch (AccountConnectException connectFailure)
            {
                // Connect's own sentences, restated beside the field they are about.
                if (connectFailure.Failure == AccountConnectFailure.Refused)
                {
                    JiraTokenError = connectFailure.Message;
                }
                else
                {
                    JiraSiteError = connectFailure.Message;
                }

                JiraPhase = JiraConnectPhase.Idle;
                return;
            }
            catch (ArgumentException guard)
            {
                // Input guards the page also holds, each beside its own field; any other is the site's.
                switch (guard.ParamName)
                {
                    case "email":
                        JiraEmailError = "Enter the email on your Jira account.";
                        break;
                    case "apiToken":
                        JiraTokenError = "Enter a token.";
                        break;
                    default:
                        JiraSiteError = "Enter the full address, starting with https://.";
                        break;
                }

                JiraPhase = JiraConnectPhase.Idle;
                return;
            }
            catch (Exception failure)
            {
                // The message is redacted before display, since a service failure's text can carry
                // the address or credentials it was given.
                JiraFormError = Zensavex.Domain.ValueObjects.GitUrlSecurity.RedactText(failure.Message);
                JiraPhase = JiraConnectPhase.Idle;
                return;
            }
            finally
            {
                if (ReferenceEquals(_jiraVerify, verify))
                {
                    _jiraVerify = null;
                }
            }

            // Saving blocks Enter and cancel: the verified account is written once, and
            // CanCancelJira is false until the finally returns to Idle.
            JiraPhase = JiraConnectPhase.Saving;
            try
            {
                // The token clears only if it is still the value the save took — a second attempt's
                // new token must not be clobbered by the first attempt's success.
                var submittedToken = JiraApiToken;
                var submittedEmail = JiraEmail;
                var submittedSite = JiraSiteUrl;
                await ConnectAsync("jira", svc => svc.SaveJiraAccountAsync(verification), () =>
                {
                    if (JiraApiToken == submittedToken)
                    {
                        JiraApiToken = string.Empty;
                    }
                }, new Dictionary<string, string>
                {
                    [nameof(JiraEmail)] = submittedEmail,
                    [nameof(JiraSiteUrl)] = submittedSite,
                }, syncIssues: true);
            }
            finally
            {
                // Saving persists no text, so idling here lets the form's cancel take its discard arm.
                JiraPhase = JiraConnectPhase.Idle;
            }
        }
        finally
        {
            // Disposed last, after the save, so Escape is unclaimed only once the form is back at
            // Idle.
            escape?.Dispose();
        }
    }

    /// <summary>While verifying, stops the check and leaves the form open; otherwise, unless a save is
    /// committing, discards and closes the Jira form.</summary>
    [RelayCommand(CanExecute = nameof(CanCancelJira))]
    private void CancelJira()
    {
        // Checked before CanCancelJira so a verify in flight is stopped and the form stays open
        // with its text; only an idle form is discarded and closed.
        if (JiraPhase == JiraConnectPhase.Verifying)
        {
            _jiraVerify?.Cancel();
            return;
        }

        // Guards direct calls from the form keys, which do not consult the command's CanExecute; a
        // committing Jira save keeps its text.
        if (!CanCancelJira)
        {
            return;
        }

        DiscardProviderForm("jira");
        CloseForm("jira");
    }

    /// <summary>What the site field accepts: an absolute URL with an HTTP(S) scheme and a host.</summary>
    private static bool IsHttpAddress(string text) =>
        Uri.TryCreate(text, UriKind.Absolute, out var uri)
        && uri.Scheme is "https" or "http" && uri.Host.Length > 0;

    /// <summary>Sync this account's feeds now, every feed and never quiet.</summary>
    internal Task SyncNowAsync(AccountSettingsRowViewModel row) =>
        StartSync(row, allFeeds: true, quiet: false);

    /// <summary>Starts one feed sync, folding into the run already going when that run covers at
    /// least what this one would: its feeds include this one's, and it is no quieter. Otherwise a
    /// fresh run starts, after the one going when there is one.</summary>
    private Task StartSync(AccountSettingsRowViewModel row, bool allFeeds, bool quiet)
    {
        var running = row.Sync;
        // Folds into the running sync only when that run's feeds include this request's and it is
        // no quieter: an all-feeds request never rides an issues-only run, and a loud request
        // never rides a quiet one, whose failure would go unshown.
        if (!running.IsCompleted && (row.SyncCoversAllFeeds || !allFeeds)
            && (!row.SyncIsQuiet || quiet))
        {
            return running;
        }

        // The run's flavour is recorded up front, so a later request can ask what it covers.
        row.SyncCoversAllFeeds = allFeeds;
        row.SyncIsQuiet = quiet;

        // A fresh run chains after the one going rather than beside it, so two syncs of one
        // account never overlap and the sync state's busy flag is set and cleared by one run at a
        // time.
        return row.Sync = running.IsCompleted
            ? SyncFeedsAsync(row, allFeeds, quiet)
            : SyncAfterAsync(running, row, allFeeds, quiet);
    }

    private async Task SyncAfterAsync(Task previous, AccountSettingsRowViewModel row, bool allFeeds, bool quiet)
    {
        // A failure in the previous run would surface here and skip this run; SyncFeedsAsync keeps
        // its own failures, so the awaited run completes normally.
        await previous;
        await SyncFeedsAsync(row, allFeeds, quiet);
    }

    private async Task SyncFeedsAsync(AccountSettingsRowViewModel row, bool allFeeds, bool quiet)
    {
        var state = row.SyncState;
        // Cleared first so the previous run's error and retry never sit beside a run already under
        // way.
        state.Clear();
        state.IsSaving = true;
        Exception? failure = null;

        try
        {
            try
            {
                // The outer catch keeps a failure to create the scope or resolve a service in the
                // same first-failure slot as the feed calls, so the problem reload below still
                // runs.
                using var scope = _scopeFactory.CreateScope();
                var services = scope.ServiceProvider;

                // The issues always; the pull requests and review notifications when every feed is
                // asked for and the provider has them. The first failure is kept.
                try
                {
                    await services.GetRequiredService<IIssueService>()
                        .SyncForAccountAsync(row.Id);
                }
                catch (Exception exception) { failure ??= exception; }

                // Only GitHub, GitLab and Azure DevOps have pull-request and review feeds; every
                // other provider syncs its issues alone, even when every feed is asked for.
                if (allFeeds && HasPullRequests(row.Provider))
                {
                    try
                    {
                        await services.GetRequiredService<IInboxPrService>()
                            .SyncForAccountAsync(row.Id);
                    }
                    catch (Exception exception) { failure ??= exception; }

                    try
                    {
                        await services.GetRequiredService<IPrReviewNotificationService>()
                            .SyncForAccountAsync(row.Id);
                    }
                    catch (Exception exception) { failure ??= exception; }
                }
            }
            catch (Exception exception) { failure ??= exception; }

            // The problem lines and the Inbox follow whatever the attempt left behind.
            await ReloadProblemsAsync();
            await RefreshInboxAsync();
        }
        finally
        {
            // In a finally, so a throw from the problem or Inbox reload still drops the busy flag
            // and the row's sync button comes back.
            state.IsSaving = false;
        }

        // A quiet sync says nothing, and a failure the row's problem lines already name is not
        // repeated beside it.
        if (quiet || failure is null || row.HasProblemLines)
        {
            return;
        }

        // Reached only for a loud run whose failure the row's problem lines do not already name;
        // the retry reruns every feed loudly, whatever this run covered.
        state.ErrorMessage = DescribeFailure(failure);
        state.SetRetry(() => SyncNowAsync(row));
    }

    /// <summary>The coordinator's Inbox refresh; a failure here is left to the coordinator.</summary>
    private async Task RefreshInboxAsync()
    {
        if (Commits?.ApplyChangesAsync is not { } apply)
        {
            return;
        }

        try
        {
            await apply(SettingsRefresh.Inbox);
        }
        catch (Exception)
        {
            // The committed work is real whether or not the list could be reloaded.
        }
    }

    /// <summary>Decodes credential store failures for display; everything else passes through redacted.</summary>
    private static string DescribeFailure(Exception exception) => exception switch
    {
        Zensavex.Domain.Exceptions.CredentialStoreException credential => CredentialErrorText.Describe(credential),
        _ => Zensavex.Domain.ValueObjects.GitUrlSecurity.RedactText(exception.Message),
    };

    /// <summary>Asks the delete question on one row, closing it on every other, and lets Escape
    /// dismiss it.</summary>
    internal void BeginRemoval(AccountSettingsRowViewModel row)
    {
        foreach (var other in AccountRows)
        {
            if (other != row)
            {
                other.IsConfirmingRemoval = false;
            }
        }

        row.IsConfirmingRemoval = true;

        _removalEscape?.Dispose();
        // Any earlier row's escape is disposed first, so only one removal question holds Escape at
        // a time.
        _removalEscape = RegisterEscape(() =>
        {
            if (!row.IsConfirmingRemoval)
            {
                return false;
            }
            CancelRemoval(row);
            return true;
        });
    }

    internal void CancelRemoval(AccountSettingsRowViewModel row)
    {
        row.IsConfirmingRemoval = false;
        _removalEscape?.Dispose();
        _removalEscape = null;
    }

    /// <summary>Removes the account through the shared coordinator, then reloads the accounts and
    /// their problem lines.</summary>
    internal async Task RemoveAccountAsync(AccountSettingsRowViewModel row)
    {
        // The question closes and Escape is released before the remove starts, so Escape cannot
        // reach a removal already in flight.
        CancelRemoval(row);
        row.ActionLabel = "Removing…";
        try
        {
            await (Commits ?? new()).CommitAsync(row.ActionState, async () =>
            {
                using var scope = _scopeFactory.CreateScope();
                await scope.ServiceProvider.GetRequiredService<IIntegrationAccountService>()
                    .RemoveAsync(row.Id);
            }, SettingsRefresh.Inbox | SettingsRefresh.Accounts,
                refreshView: async () =>
                {
                    // Problems reload after the accounts because the rows they pin to are rebuilt
                    // by the accounts reload.
                    await ReloadAccountsAsync();
                    await ReloadProblemsAsync();
                });
        }
        finally
        {
            // Cleared in finally so a failed remove returns the row's button to its resting label.
            row.ActionLabel = null;
        }
    }

    /// <summary>Replaces one account's stored token in place. The new token is verified before it is
    /// stored; a token for a different account is refused with the mismatch named, leaving the
    /// existing credential working.</summary>
    internal Task ReplaceTokenAsync(AccountSettingsRowViewModel row)
    {
        if (row.IsReplaceBusy)
        {
            return Task.CompletedTask;
        }

        var token = row.ReplaceToken.Trim();
        var email = row.IsJira ? row.ReplaceEmail.Trim() : null;
        row.ReplaceError = token.Length == 0 ? "Enter the new token." : null;
        // Only Jira needs an email with its token; other providers pass null.
        row.ReplaceEmailError = row.IsJira && string.IsNullOrEmpty(email)
            ? "Enter the email on your Jira account." : null;
        return row.ReplaceError is null && row.ReplaceEmailError is null
            ? ReplaceAttemptAsync(row, token, email) : Task.CompletedTask;
    }

    /// <summary>One replace attempt through the shared coordinator, cancellable by Escape while it
    /// verifies; a failed commit offers a retry, and a replaced token names any missing scopes and
    /// starts a quiet sync.</summary>
    private async Task ReplaceAttemptAsync(AccountSettingsRowViewModel row, string token, string? email)
    {
        var verify = new CancellationTokenSource();
        row.ReplaceCancellation = verify;
        var escape = RegisterEscape(() =>
        {
            if (!row.IsReplaceBusy)
            {
                return false;
            }

            verify.Cancel();
            return true;
        });

        try
        {
            row.IsReplaceBusy = true;
            row.Notice = null;

            IntegrationAccountListItem? replaced = null;
            bool ok;
            try
            {
                // The save body swallows cancellation, mismatch and connect refusals, so the
                // commit reports success with replaced still null; ok is false only for failures
                // the coordinator itself caught.
                ok = await (Commits ?? new()).CommitAsync(row.ReplaceState, async () =>
                {
                    // Reset at the top of the body so a coordinator retry of this body never reads
                    // an earlier run's account.
                    replaced = null;
                    try
                    {
                        using var scope = _scopeFactory.CreateScope();
                        replaced = await scope.ServiceProvider.GetRequiredService<IIntegrationAccountService>()
                            .ReplaceTokenAsync(row.Id, token, email, verify.Token);
                    }
                    catch (OperationCanceledException) when (verify.IsCancellationRequested)
                    {
                        // Stopped, not failed: no refusal text, no retry.
                    }
                    catch (AccountMismatchException mismatch)
                    {
                        // A token that authenticates as another user is refused by name, and the
                        // stored credential is left as it was.
                        row.ReplaceError =
                            $"This token belongs to {mismatch.TokenUserName}, not {mismatch.AccountName}. " +
                            $"Use a token of {mismatch.AccountName}, or add {mismatch.TokenUserName} as an account of its own.";
                    }
                    catch (AccountConnectException failure)
                    {
                        row.ReplaceError = failure.Message;
                    }
                }, SettingsRefresh.None,
                    refreshView: async () =>
                    {
                        if (replaced is null)
                        {
                            return;
                        }
                        // The page rebinds its rows too, not just the Inbox.
                        await ReloadAccountsAsync();
                        if (Commits?.ApplyChangesAsync is { } apply)
                        {
                            await apply(SettingsRefresh.Inbox | SettingsRefresh.Accounts);
                        }
                    });
            }
            finally
            {
                // Cleared before the outcome is handled, so the retry and the Escape check both
                // see the row as idle; the row's source is cleared only when it is still this
                // attempt's.
                row.IsReplaceBusy = false;
                if (ReferenceEquals(row.ReplaceCancellation, verify))
                {
                    row.ReplaceCancellation = null;
                }
            }

            if (!ok)
            {
                // The retry reruns the whole check from the panel's current text, not the token
                // this attempt submitted.
                row.ReplaceState.SetRetry(() => ReplaceTokenAsync(row));
                return;
            }
            if (replaced is null)
            {
                // Cancelled or refused: the form keeps what the user typed beside its error.
                return;
            }

            // The panel is emptied only after a replacement took; a cancelled or refused attempt
            // keeps what was typed beside its error.
            row.DiscardReplace();
            var missing = replaced.MissingScopes;
            if (missing is { Count: > 0 })
            {
                row.Notice = "The new token is missing " + string.Join(", ", missing) +
                    ". Some features will fail until it has it.";
            }

            // Quiet: the row's own problem lines speak for the new token, so a failure here shows
            // no error beside the replace panel.
            StartSync(row, allFeeds: true, quiet: true);
        }
        finally
        {
            escape?.Dispose();
        }
    }

}
