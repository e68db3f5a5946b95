/*
 * Backs the integrations settings page: a grid of provider tiles, for GitHub, GitLab, Jira, Azure
 * DevOps, Linear, YouTrack and an optional Telegram tile, where selecting a tile opens one form
 * scoped to that provider. LoadAsync fills Accounts from the account service. Every reload
 * re-raises the computed tile properties and rebuilds SelectedProviderAccounts for the selected
 * tile. Each Add command validates its fields, snapshots them and passes a persist delegate to
 * AddAccountAsync, which runs through SettingsActionRunner, clears the token box, records the
 * submitted non-secret fields as baselines, then reloads and may sync issues.
 * HasPendingTextChanges compares token boxes against empty and form fields against those
 * baselines, and DiscardProviderForm restores them; the Telegram subview's changes are re-raised
 * under this view model's property names.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.Domain.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

public sealed partial class IntegrationsSettingsViewModel : ViewModelBase, IClosableViewModel
{
    // The coordinator the parent registers listeners on; the Telegram subview shares the
    // same coordinator instance.
    private SettingsCommitCoordinator _commits;

    /// <summary>
    /// The setter also hands the value to Telegram, which works because Telegram is created in the
    /// constructor; one assignment swaps the coordinator for both views together.
    /// </summary>
    public SettingsCommitCoordinator Commits
    {
        get => _commits;
        set
        {
            _commits = value;
            Telegram.Commits = value;
        }
    }

    // Settings have no explicit Save button: every committed change applies immediately
    // and SettingsActionRunner reports failures.
    private System.Threading.Tasks.Task RunSettingsActionAsync(
        Func<System.Threading.Tasks.Task> action,
        Func<System.Threading.Tasks.Task>? refreshView = null) =>
        SettingsActionRunner.RunAsync(
            this, Commits, ActionState, action,
            SettingsRefresh.Inbox | SettingsRefresh.Accounts, refreshView);

    /// <summary>
    /// True while any token box holds text, a non-secret form field differs from its last
    /// saved value, or (if shown) the Telegram subview has uncommitted edits, so the
    /// Settings window confirms before losing them.
    /// </summary>
    public bool HasPendingTextChanges =>
        new[] { GitHubPat, GitLabPat, AzureDevOpsPat, JiraApiToken, LinearApiKey, YouTrackToken }
            .Any(x => !string.IsNullOrWhiteSpace(x)) ||
        FormFields().Any(entry => entry.Value != _formBaselines.GetValueOrDefault(entry.Key, string.Empty)) ||
        (ShowTelegramTile && Telegram.HasPendingTextChanges);

    /// <summary>
    /// Resets every provider form through the same keys DiscardProviderForm handles, then the
    /// Telegram subview, even when its tile is hidden. Each DiscardProviderForm call also clears
    /// ScopeWarning and raises HasPendingTextChanges.
    /// </summary>
    public void DiscardTextChanges()
    {
        // These keys must match the cases in DiscardProviderForm; a key with no case only clears
        // ScopeWarning and raises the notification.
        foreach (var key in new[] { "github", "gitlab", "ado", "jira", "linear", "youtrack" })
        {
            DiscardProviderForm(key);
        }

        Telegram.DiscardTextChanges();
    }

    /// <summary>
    /// Created once in the constructor and never replaced; its PropertyChanged events reach
    /// bindings through OnTelegramChanged.
    /// </summary>
    public TelegramSettingsViewModel Telegram { get; }

    /// <summary>
    /// Needs both the experimental switch and the subview's own availability. ShowAutomation
    /// notifies this property directly, and IsAvailable changes are re-raised by OnTelegramChanged.
    /// </summary>
    public bool ShowTelegramTile => ShowAutomation && Telegram.IsAvailable;

    /// <summary>
    /// HasProviderSelection excludes this key, so selecting the Telegram tile does not count as a
    /// provider selection.
    /// </summary>
    public bool IsTelegramTileSelected => SelectedProviderKey == "telegram";

    /// <summary>
    /// Forwarded from the subview; kept current because OnTelegramChanged re-raises it whenever the
    /// subview's TileSub changes.
    /// </summary>
    public string TelegramTileSub => Telegram.TileSub;

    public string TelegramTileCta => Telegram.TileCta;

    /// <summary>
    /// Translates the subview's property names into the names bindings use on this view model; any
    /// other property name is ignored.
    /// </summary>
    private void OnTelegramChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(TelegramSettingsViewModel.TileSub):
                OnPropertyChanged(nameof(TelegramTileSub));
                break;
            case nameof(TelegramSettingsViewModel.TileCta):
                OnPropertyChanged(nameof(TelegramTileCta));
                break;
            case nameof(TelegramSettingsViewModel.IsAvailable):
                OnPropertyChanged(nameof(ShowTelegramTile));
                break;
            // Raised even while the tile is hidden; the getter itself checks ShowTelegramTile, so
            // a hidden subview never makes the window dirty.
            case nameof(TelegramSettingsViewModel.HasPendingTextChanges):
                OnPropertyChanged(nameof(HasPendingTextChanges));
                break;
        }
    }

    /// <summary>
    /// "Discard": revert just the open provider's PAT box and non-secret base-URL
    /// fields to their last saved state instead of clearing everything. The field names
    /// mirror the providers' Add commands; discarding never touches another provider's
    /// connection.
    /// </summary>
    [RelayCommand]
    public void DiscardProviderForm(string key)
    {
        // A scope warning from an earlier add would otherwise remain over the form being reset.
        ScopeWarning = null;
        // An unknown key matches no case, so no field is touched.
        switch (key)
        {
            case "github":
                // Token boxes always go back to empty, because only non-secret fields are ever
                // recorded in _formBaselines.
                GitHubPat = string.Empty;
                GitHubBaseUrl = Baseline(nameof(GitHubBaseUrl));
                break;
            case "gitlab":
                GitLabPat = string.Empty;
                GitLabBaseUrl = Baseline(nameof(GitLabBaseUrl));
                break;
            case "ado":
                AzureDevOpsPat = string.Empty;
                AzureDevOpsOrgUrl = Baseline(nameof(AzureDevOpsOrgUrl));
                break;
            case "jira":
                JiraApiToken = string.Empty;
                JiraEmail = Baseline(nameof(JiraEmail));
                JiraSiteUrl = Baseline(nameof(JiraSiteUrl));
                break;
            // Linear has no non-secret field in this form, so only its key box is cleared.
            case "linear":
                LinearApiKey = string.Empty;
                break;
            case "youtrack":
                YouTrackToken = string.Empty;
                YouTrackBaseUrl = Baseline(nameof(YouTrackBaseUrl));
                break;
        }

        // The generated setters raise this only when a value actually changes, so this covers the
        // case where every field was already at its baseline.
        OnPropertyChanged(nameof(HasPendingTextChanges));
    }

    // The last account-saved values of the form's non-secret fields, keyed as in
    // FormFields() — the base line a Discard restores, and the comparison that keeps
    // untouched prefills from marking the dialog dirty.
    private readonly Dictionary<string, string> _formBaselines =
        new(StringComparer.Ordinal);

    /// <summary>
    /// A field that was never saved reads as empty, which matches the fields' initial value.
    /// Example: JiraSiteUrl never saved, user types into it, it differs from the empty baseline and
    /// the form is dirty; Discard then sets it back to empty.
    /// </summary>
    private string Baseline(string field) =>
        _formBaselines.GetValueOrDefault(field, string.Empty);

    /// <summary>
    /// Builds a fresh snapshot on each call. The keys are nameof names, so they match the keys that
    /// AddAccountAsync writes into _formBaselines from each command's submittedFields. A new
    /// non-secret field needs an entry here, a case in DiscardProviderForm and an entry in its Add
    /// command's submittedFields.
    /// </summary>
    private IReadOnlyDictionary<string, string> FormFields() =>
        new Dictionary<string, string>
        {
            [nameof(GitHubBaseUrl)] = GitHubBaseUrl,
            [nameof(GitLabBaseUrl)] = GitLabBaseUrl,
            [nameof(AzureDevOpsOrgUrl)] = AzureDevOpsOrgUrl,
            [nameof(JiraEmail)] = JiraEmail,
            [nameof(JiraSiteUrl)] = JiraSiteUrl,
            [nameof(YouTrackBaseUrl)] = YouTrackBaseUrl,
        };

    // === Accounts page: provider tile grid + single scoped modal ================

    public ObservableCollection<IntegrationAccountListItem> Accounts { get; } = new();

    /// <summary>
    /// Key of the open tile; null means no tile is open. Each change raises every derived selection
    /// flag listed here and runs OnSelectedProviderKeyChanged.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(HasProviderSelection),
        nameof(IsGitHubTileSelected),
        nameof(IsGitLabTileSelected),
        nameof(IsJiraTileSelected),
        nameof(IsAzureDevOpsTileSelected),
        nameof(IsLinearTileSelected),
        nameof(IsYouTrackTileSelected),
        nameof(IsTelegramTileSelected))]
    private string? _selectedProviderKey;

    /// <summary>
    /// True for any non-null key except the Telegram one, including a key that matches no provider.
    /// </summary>
    public bool HasProviderSelection => SelectedProviderKey is not null && !IsTelegramTileSelected;

    public bool IsGitHubTileSelected => SelectedProviderKey == "github";
    public bool IsGitLabTileSelected => SelectedProviderKey == "gitlab";
    public bool IsJiraTileSelected => SelectedProviderKey == "jira";
    public bool IsAzureDevOpsTileSelected => SelectedProviderKey == "ado";
    public bool IsLinearTileSelected => SelectedProviderKey == "linear";
    public bool IsYouTrackTileSelected => SelectedProviderKey == "youtrack";

    /// <summary>
    /// Toggles the selection with an ordinal comparison. Example: "jira" while "jira" is open gives
    /// null, which closes it; "jira" while "github" is open switches the selection to "jira".
    /// </summary>
    [RelayCommand]
    private void SelectProvider(string key) =>
        SelectedProviderKey = string.Equals(SelectedProviderKey, key, StringComparison.Ordinal) ? null : key;

    /// <summary>
    /// Maps a tile key to its provider kind. The Telegram key, null or an unknown key give null,
    /// which SyncSelectedProviderAccounts and OpenTokenPageAsync treat as nothing to do.
    /// </summary>
    private static ProviderKind? KindForKey(string? key) => key switch
    {
        "github" => ProviderKind.GitHub,
        "gitlab" => ProviderKind.GitLab,
        "jira" => ProviderKind.Jira,
        "ado" => ProviderKind.AzureDevOps,
        "linear" => ProviderKind.Linear,
        "youtrack" => ProviderKind.YouTrack,
        _ => null,
    };

    /// <summary>
    /// The inverse of KindForKey for the six providers; any other kind gives null.
    /// </summary>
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

    /// <summary>
    /// The tile key to open for a link: the link's own provider wins, else a label's
    /// kind hint (GitHub/GitLab/ADO), else <see langword="null"/> for the plain
    /// settings root.
    /// </summary>
    public static string? ProviderKeyFor(ProviderKind? webProvider, ProviderHint hint) =>
        ProviderKeyFor(webProvider ?? hint switch
        {
            ProviderHint.GitHub => ProviderKind.GitHub,
            ProviderHint.GitLab => ProviderKind.GitLab,
            ProviderHint.AzureDevOps => ProviderKind.AzureDevOps,
            _ => (ProviderKind?)null,
        });

    /// <summary>
    /// Each flag scans Accounts on every read. None raises change notifications on its own;
    /// RaiseTileSummaries does that after a reload.
    /// </summary>
    public bool HasGitHubAccount => Accounts.Any(a => a.Provider == ProviderKind.GitHub);
    public bool HasGitLabAccount => Accounts.Any(a => a.Provider == ProviderKind.GitLab);
    public bool HasJiraAccount => Accounts.Any(a => a.Provider == ProviderKind.Jira);
    public bool HasAzureDevOpsAccount => Accounts.Any(a => a.Provider == ProviderKind.AzureDevOps);
    public bool HasLinearAccount => Accounts.Any(a => a.Provider == ProviderKind.Linear);
    public bool HasYouTrackAccount => Accounts.Any(a => a.Provider == ProviderKind.YouTrack);

    /// <summary>
    /// Only GitHub and GitLab have a default host. For the others, an account with a blank base URL
    /// shows just its display name.
    /// </summary>
    public string GitHubTileSub => TileSub(ProviderKind.GitHub, "api.github.com", "Syncs pull requests, issues, reviews and CI status");
    public string GitLabTileSub => TileSub(ProviderKind.GitLab, "gitlab.com", "Syncs merge requests and issues");
    public string JiraTileSub => TileSub(ProviderKind.Jira, "", "Syncs assigned issues");
    public string AzureDevOpsTileSub => TileSub(ProviderKind.AzureDevOps, "", "Syncs PRs and work items");
    public string LinearTileSub => TileSub(ProviderKind.Linear, "", "Syncs assigned issues");
    public string YouTrackTileSub => TileSub(ProviderKind.YouTrack, "", "Syncs assigned issues");

    /// <summary>
    /// The button text depends only on whether at least one account of that kind is in Accounts.
    /// </summary>
    public string GitHubTileCta => HasGitHubAccount ? "Manage" : "Connect";
    public string GitLabTileCta => HasGitLabAccount ? "Manage" : "Connect";
    public string JiraTileCta => HasJiraAccount ? "Manage" : "Connect";
    public string AzureDevOpsTileCta => HasAzureDevOpsAccount ? "Manage" : "Connect";
    public string LinearTileCta => HasLinearAccount ? "Manage" : "Connect";
    public string YouTrackTileCta => HasYouTrackAccount ? "Manage" : "Connect";

    /// <summary>
    /// Describes the first matching account in Accounts order and counts the rest. Example: two
    /// GitHub accounts, the first named "octo" with a blank BaseUrl, gives host "api.github.com"
    /// and extra 1, so the result is "octo · api.github.com +1".
    /// </summary>
    private string TileSub(ProviderKind kind, string defaultHost, string disconnected)
    {
        var account = Accounts.FirstOrDefault(a => a.Provider == kind);
        if (account is null)
        {
            return disconnected;
        }

        // A saved base URL is reduced to its host, while a blank one falls back to the provider's
        // default host.
        var host = string.IsNullOrWhiteSpace(account.BaseUrl) ? defaultHost : HostOnly(account.BaseUrl);
        // The number of matching accounts beyond the first one displayed; with a single account it
        // is 0 and no suffix is added.
        var extra = Accounts.Count(a => a.Provider == kind) - 1;
        // When the host is empty, the separator is left out and only the display name remains.
        var name = $"{account.DisplayName}" + (string.IsNullOrEmpty(host) ? "" : $" · {host}");
        return extra > 0 ? $"{name} +{extra}" : name;
    }

    /// <summary>
    /// A string that does not parse as an absolute URI is returned unchanged, so odd saved values
    /// still show up on the tile.
    /// </summary>
    private static string HostOnly(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host : url;

    /// <summary>
    /// The computed tile properties depend on Accounts but have no change tracking of their own, so
    /// this must run after every rebuild of Accounts. It ends by refreshing the list shown in an
    /// open provider modal.
    /// </summary>
    private void RaiseTileSummaries()
    {
        OnPropertyChanged(nameof(HasGitHubAccount));
        OnPropertyChanged(nameof(HasGitLabAccount));
        OnPropertyChanged(nameof(HasJiraAccount));
        OnPropertyChanged(nameof(HasAzureDevOpsAccount));
        OnPropertyChanged(nameof(HasLinearAccount));
        OnPropertyChanged(nameof(HasYouTrackAccount));
        OnPropertyChanged(nameof(GitHubTileSub));
        OnPropertyChanged(nameof(GitLabTileSub));
        OnPropertyChanged(nameof(JiraTileSub));
        OnPropertyChanged(nameof(AzureDevOpsTileSub));
        OnPropertyChanged(nameof(LinearTileSub));
        OnPropertyChanged(nameof(YouTrackTileSub));
        OnPropertyChanged(nameof(GitHubTileCta));
        OnPropertyChanged(nameof(GitLabTileCta));
        OnPropertyChanged(nameof(JiraTileCta));
        OnPropertyChanged(nameof(AzureDevOpsTileCta));
        OnPropertyChanged(nameof(LinearTileCta));
        OnPropertyChanged(nameof(YouTrackTileCta));
        SyncSelectedProviderAccounts();
    }

    /// <summary>
    /// Cleared first, so selecting Telegram, nothing, or an unknown key leaves the list empty.
    /// </summary>
    private void SyncSelectedProviderAccounts()
    {
        SelectedProviderAccounts.Clear();
        var kind = KindForKey(SelectedProviderKey);
        if (kind is null)
        {
            return;
        }

        foreach (var account in Accounts.Where(x => x.Provider == kind))
        {
            SelectedProviderAccounts.Add(account);
        }
    }

    /// <summary>
    /// The subset of Accounts for the selected provider. It is rebuilt when the selection changes
    /// and after every reload.
    /// </summary>
    public ObservableCollection<IntegrationAccountListItem> SelectedProviderAccounts { get; } = new();

    /// <summary>
    /// Switching tiles drops any scope warning from the previous provider and reloads the account
    /// list for the new one.
    /// </summary>
    partial void OnSelectedProviderKeyChanged(string? value)
    {
        ScopeWarning = null;
        SyncSelectedProviderAccounts();
    }

    /// <summary>
    /// A new status supersedes the scope warning. Setting it to null, as commands do before
    /// starting, leaves the warning in place.
    /// </summary>
    partial void OnStatusMessageChanged(string? value)
    {
        if (value is not null)
        {
            ScopeWarning = null;
        }
    }

    /// <summary>
    /// Each form field raises HasPendingTextChanges, so the window's dirty state updates as the
    /// user types.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingTextChanges))]
    private string _gitHubPat = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingTextChanges))]
    private string _gitHubBaseUrl = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingTextChanges))]
    private string _azureDevOpsPat = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingTextChanges))]
    private string _azureDevOpsOrgUrl = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingTextChanges))]
    private string _gitLabPat = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingTextChanges))]
    private string _gitLabBaseUrl = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingTextChanges))]
    private string _jiraEmail = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingTextChanges))]
    private string _jiraApiToken = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingTextChanges))]
    private string _jiraSiteUrl = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingTextChanges))]
    private string _linearApiKey = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingTextChanges))]
    private string _youTrackBaseUrl = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingTextChanges))]
    private string _youTrackToken = string.Empty;

    /// <summary>
    /// Success text from commands; a non-null value also clears ScopeWarning through
    /// OnStatusMessageChanged.
    /// </summary>
    [ObservableProperty]
    private string? _statusMessage;

    /// <summary>
    /// Set by AddAccountAsync in place of the success message when the saved token lacks scopes. It
    /// is cleared by tile changes, Discard, a new add or a new status message.
    /// </summary>
    [ObservableProperty]
    private string? _scopeWarning;

    // Scope requirements per provider, shown in the add dialog (read-only).
    public ProviderTokenGuide GitHubTokenGuide { get; } = ProviderTokenScopes.For(ProviderKind.GitHub);
    public ProviderTokenGuide GitLabTokenGuide { get; } = ProviderTokenScopes.For(ProviderKind.GitLab);
    public ProviderTokenGuide JiraTokenGuide { get; } = ProviderTokenScopes.For(ProviderKind.Jira);
    public ProviderTokenGuide AzureDevOpsTokenGuide { get; } = ProviderTokenScopes.For(ProviderKind.AzureDevOps);
    public ProviderTokenGuide LinearTokenGuide { get; } = ProviderTokenScopes.For(ProviderKind.Linear);
    public ProviderTokenGuide YouTrackTokenGuide { get; } = ProviderTokenScopes.For(ProviderKind.YouTrack);

    /// <summary>
    /// A null account does nothing. The old status is cleared first, and the success text is set
    /// only after the sync call returns without throwing.
    /// </summary>
    [RelayCommand]
    private async Task SyncNowAsync(IntegrationAccountListItem? account)
    {
        if (account is null)
        {
            return;
        }

        StatusMessage = null;
        await RunSettingsActionAsync(async () =>
        {
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IIssueService>().SyncForAccountAsync(account.Id);
            StatusMessage = $"Synced {account.DisplayName}.";
        });
    }

    /// <summary>
    /// Nothing happens for the Telegram key or an unknown key. The site URL comes from the form's
    /// current text, which may not be saved yet.
    /// </summary>
    [RelayCommand]
    private async Task OpenTokenPageAsync(string? providerKey)
    {
        if (KindForKey(providerKey) is not { } kind)
        {
            return;
        }

        // Linear has no site field, so it passes null.
        var siteUrl = kind switch
        {
            ProviderKind.GitHub => GitHubBaseUrl,
            ProviderKind.GitLab => GitLabBaseUrl,
            ProviderKind.AzureDevOps => AzureDevOpsOrgUrl,
            ProviderKind.Jira => JiraSiteUrl,
            ProviderKind.YouTrack => YouTrackBaseUrl,
            _ => null,
        };
        try
        {
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IFilesystemOpener>()
                .OpenUrlAsync(ProviderTokenPages.For(kind, siteUrl));
        }
        catch
        {
            // Opening a URL is best-effort.
        }
    }

    /// <summary>
    /// Uses the same best-effort pattern as OpenTokenPageAsync, built from the current GitHub base
    /// URL box.
    /// </summary>
    [RelayCommand]
    private async Task OpenGitHubFineGrainedTokenPageAsync()
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IFilesystemOpener>()
                .OpenUrlAsync(ProviderTokenPages.GitHubFineGrained(GitHubBaseUrl));
        }
        catch
        {
            // Opening a URL is best-effort.
        }
    }

    /// <summary>
    /// Set by the host window. Close invokes it if present; if it is not set, Close does nothing.
    /// </summary>
    public Action? RequestClose { get; set; }
    /// <summary>
    /// Passed to SettingsActionRunner for every settings action in this view model.
    /// </summary>
    public SettingsSaveState ActionState { get; } = new();

    private readonly IServiceScopeFactory _scopeFactory;

    /// <summary>
    /// The subview shares the scope factory. Its event handler is never removed, so both objects
    /// stay tied together for their whole lifetime.
    /// </summary>
    public IntegrationsSettingsViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
        Telegram = new TelegramSettingsViewModel(scopeFactory);
        Telegram.PropertyChanged += OnTelegramChanged;
    }

    /// <summary>
    /// Accounts load first, then the automation switch is read. Setting ShowAutomation to true runs
    /// OnShowAutomationChanged synchronously, which assigns _telegramLoad before the check below.
    /// </summary>
    public Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // The Telegram subview's load, if started, is awaited inside the same guard.
        return RunGuardedAsync(async () =>
        {
            await ReloadAccountsAsync(cancellationToken);
            ShowAutomation = await ReadAutomationSwitchAsync(cancellationToken);
            if (_telegramLoad is not null)
            {
                await _telegramLoad;
            }
        });
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowTelegramTile), nameof(HasPendingTextChanges))]
    private bool _showAutomation;

    // Telegram automation (experimental): shown only when on, so the tile grid stays
    // uncluttered for everyone else.
    partial void OnShowAutomationChanged(bool value)
    {
        if (value)
        {
            // Started once.
            _telegramLoad ??= Telegram.LoadAsync();
        }
        else if (IsTelegramTileSelected)
        {
            // Hiding the experiment deselects its tile so no dangling selection can
            // remount it in the same session.
            SelectedProviderKey = null;
        }
    }

    /// <summary>
    /// Null until automation is first switched on. It is kept afterwards, so switching automation
    /// off and on again does not reload the subview, and a finished task can be awaited again at no
    /// cost.
    /// </summary>
    private Task? _telegramLoad;

    /// <summary>
    /// Any failure other than cancellation reads as switched off, which hides the Telegram tile;
    /// cancellation propagates to LoadAsync.
    /// </summary>
    private async Task<bool> ReadAutomationSwitchAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            return await scope.ServiceProvider.GetRequiredService<ISettingsService>()
                .GetBoolAsync("experimental.automation", false, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Accounts is cleared only after ListAsync returns, so a failed load leaves the current list
    /// in place. Refilling the same collection keeps existing bindings attached to it.
    /// </summary>
    private async Task ReloadAccountsAsync(CancellationToken cancellationToken = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IIntegrationAccountService>();
        var items = await service.ListAsync(cancellationToken);

        Accounts.Clear();
        foreach (var item in items)
        {
            Accounts.Add(item);
        }

        RaiseTileSummaries();
    }

    /// <summary>
    /// Shared save path for every Add command. The action persists the account, clears the token
    /// box, records baselines and picks a warning or success message. The refresh step reloads
    /// accounts and, when syncIssues is true, syncs the new account.
    /// </summary>
    private Task AddAccountAsync(
        Func<IIntegrationAccountService, Task<IntegrationAccountListItem>> persist,
        Action clearSubmittedToken,
        IReadOnlyDictionary<string, string> submittedFields,
        bool syncIssues)
    {
        // Captured so the refresh step can sync the saved account; if persist throws, it stays
        // null and the sync is skipped.
        IntegrationAccountListItem? saved = null;
        ScopeWarning = null;
        return RunSettingsActionAsync(
            async () =>
            {
                using var scope = _scopeFactory.CreateScope();
                var service = scope.ServiceProvider.GetRequiredService<IIntegrationAccountService>();
                var item = await persist(service);
                saved = item;
                // Baselines are updated only after persist returns, so a failed save leaves the
                // form dirty and its text intact.
                clearSubmittedToken();
                foreach (var entry in submittedFields)
                {
                    _formBaselines[entry.Key] = entry.Value;
                }

                // Changes to _formBaselines are not observable, so the dirty flag is raised
                // explicitly here.
                OnPropertyChanged(nameof(HasPendingTextChanges));
                var missingScopesWarning = ProviderTokenScopes.MissingScopesWarning(
                    item.Provider, item.MissingScopes);
                // The warning replaces the success text; the caller has already cleared
                // StatusMessage, so only one of the two is shown.
                if (missingScopesWarning is { } warning)
                {
                    ScopeWarning = warning;
                }
                else
                {
                    StatusMessage = $"Saved {item.DisplayName} ({item.Provider}).";
                }
            },
            refreshView: async () =>
            {
                // Accounts reload first so the new tile text appears. Only GitHub, Jira, Linear
                // and YouTrack pass syncIssues as true.
                await ReloadAccountsAsync();
                if (syncIssues && saved is not null)
                {
                    using var scope = _scopeFactory.CreateScope();
                    await scope.ServiceProvider.GetRequiredService<IIssueService>()
                        .SyncForAccountAsync(saved.Id);
                }
            });
    }

    /// <summary>
    /// On an empty token it sets ErrorMessage and returns a completed task without calling the
    /// runner. A blank base URL is sent as null.
    /// </summary>
    [RelayCommand]
    private Task AddGitHubPatAsync()
    {
        if (string.IsNullOrWhiteSpace(GitHubPat))
        {
            ErrorMessage = "Enter a GitHub personal access token.";
            return System.Threading.Tasks.Task.CompletedTask;
        }

        StatusMessage = null;
        // Snapshots keep a save consistent even if the user edits the form during the await; the
        // untrimmed token is compared later to decide whether the box is cleared.
        var submittedGitHubPat = GitHubPat;
        var submittedGitHubBaseUrl = GitHubBaseUrl;
        // Token boxes clear after a successful save, unless edited meanwhile.
        return AddAccountAsync(
            svc =>
                svc.AddGitHubPatAsync(
                    submittedGitHubPat.Trim(),
                    string.IsNullOrWhiteSpace(submittedGitHubBaseUrl) ? null : submittedGitHubBaseUrl.Trim()),
            clearSubmittedToken: () =>
            {
                // Example: "abc" is submitted and edited to "abcd" while saving, so the values
                // differ and the edited box is kept.
                if (GitHubPat == submittedGitHubPat)
                {
                    GitHubPat = string.Empty;
                }
            },
            submittedFields: new Dictionary<string, string>
            {
                [nameof(GitHubBaseUrl)] = submittedGitHubBaseUrl,
            },
            syncIssues: true);
    }

    /// <summary>
    /// Unlike GitHub and GitLab, the organization URL is required here, and its check comes after
    /// the token check.
    /// </summary>
    [RelayCommand]
    private Task AddAzureDevOpsPatAsync()
    {
        if (string.IsNullOrWhiteSpace(AzureDevOpsPat))
        {
            ErrorMessage = "Enter an Azure DevOps personal access token.";
            return System.Threading.Tasks.Task.CompletedTask;
        }

        if (string.IsNullOrWhiteSpace(AzureDevOpsOrgUrl))
        {
            ErrorMessage = "Enter the organization URL (e.g. https://dev.azure.com/your-org).";
            return System.Threading.Tasks.Task.CompletedTask;
        }

        StatusMessage = null;
        var submittedAzureDevOpsPat = AzureDevOpsPat;
        var submittedAzureDevOpsOrgUrl = AzureDevOpsOrgUrl;
        // Called with syncIssues false, so no issue sync follows the save.
        return AddAccountAsync(
            svc => svc.AddAzureDevOpsPatAsync(submittedAzureDevOpsPat.Trim(), submittedAzureDevOpsOrgUrl.Trim()),
            clearSubmittedToken: () =>
            {
                if (AzureDevOpsPat == submittedAzureDevOpsPat)
                {
                    AzureDevOpsPat = string.Empty;
                }
            },
            submittedFields: new Dictionary<string, string>
            {
                [nameof(AzureDevOpsOrgUrl)] = submittedAzureDevOpsOrgUrl,
            },
            syncIssues: false);
    }

    /// <summary>
    /// Same flow as GitHub, with an optional base URL and syncIssues false.
    /// </summary>
    [RelayCommand]
    private Task AddGitLabPatAsync()
    {
        if (string.IsNullOrWhiteSpace(GitLabPat))
        {
            ErrorMessage = "Enter a GitLab personal access token.";
            return System.Threading.Tasks.Task.CompletedTask;
        }

        StatusMessage = null;
        var submittedGitLabPat = GitLabPat;
        var submittedGitLabBaseUrl = GitLabBaseUrl;
        return AddAccountAsync(
            svc =>
                svc.AddGitLabPatAsync(
                    submittedGitLabPat.Trim(),
                    string.IsNullOrWhiteSpace(submittedGitLabBaseUrl) ? null : submittedGitLabBaseUrl.Trim()),
            clearSubmittedToken: () =>
            {
                if (GitLabPat == submittedGitLabPat)
                {
                    GitLabPat = string.Empty;
                }
            },
            submittedFields: new Dictionary<string, string>
            {
                [nameof(GitLabBaseUrl)] = submittedGitLabBaseUrl,
            },
            syncIssues: false);
    }

    /// <summary>
    /// Checks email, then token, then site URL; only the first missing value is reported.
    /// </summary>
    [RelayCommand]
    private Task AddJiraAccountAsync()
    {
        if (string.IsNullOrWhiteSpace(JiraEmail))
        {
            ErrorMessage = "Enter the email of your Jira account.";
            return System.Threading.Tasks.Task.CompletedTask;
        }

        if (string.IsNullOrWhiteSpace(JiraApiToken))
        {
            ErrorMessage = "Enter a Jira API token.";
            return System.Threading.Tasks.Task.CompletedTask;
        }

        if (string.IsNullOrWhiteSpace(JiraSiteUrl))
        {
            ErrorMessage = "Enter your Jira site URL (e.g. https://your-domain.atlassian.net).";
            return System.Threading.Tasks.Task.CompletedTask;
        }

        StatusMessage = null;
        var submittedJiraEmail = JiraEmail;
        var submittedJiraApiToken = JiraApiToken;
        var submittedJiraSiteUrl = JiraSiteUrl;
        return AddAccountAsync(
            svc => svc.AddJiraAccountAsync(
                submittedJiraEmail.Trim(),
                submittedJiraApiToken.Trim(),
                submittedJiraSiteUrl.Trim()),
            clearSubmittedToken: () =>
            {
                // Only the token box clears. Email and site URL stay in the form and become the
                // new baselines.
                if (JiraApiToken == submittedJiraApiToken)
                {
                    JiraApiToken = string.Empty;
                }
            },
            submittedFields: new Dictionary<string, string>
            {
                [nameof(JiraEmail)] = submittedJiraEmail,
                [nameof(JiraSiteUrl)] = submittedJiraSiteUrl,
            },
            syncIssues: true);
    }

    /// <summary>
    /// No non-secret fields are submitted, so the baselines are left unchanged.
    /// </summary>
    [RelayCommand]
    private Task AddLinearAccountAsync()
    {
        if (string.IsNullOrWhiteSpace(LinearApiKey))
        {
            ErrorMessage = "Enter a Linear personal API key.";
            return System.Threading.Tasks.Task.CompletedTask;
        }

        StatusMessage = null;
        var submittedLinearApiKey = LinearApiKey;
        return AddAccountAsync(
            svc => svc.AddLinearAccountAsync(submittedLinearApiKey.Trim()),
            clearSubmittedToken: () =>
            {
                if (LinearApiKey == submittedLinearApiKey)
                {
                    LinearApiKey = string.Empty;
                }
            },
            submittedFields: new Dictionary<string, string>(),
            syncIssues: true);
    }

    /// <summary>
    /// The URL is checked before the token, the reverse of the other providers.
    /// </summary>
    [RelayCommand]
    private Task AddYouTrackAccountAsync()
    {
        if (string.IsNullOrWhiteSpace(YouTrackBaseUrl))
        {
            ErrorMessage = "Enter your YouTrack URL (e.g. https://your-domain.youtrack.cloud).";
            return System.Threading.Tasks.Task.CompletedTask;
        }

        if (string.IsNullOrWhiteSpace(YouTrackToken))
        {
            ErrorMessage = "Enter a YouTrack permanent token.";
            return System.Threading.Tasks.Task.CompletedTask;
        }

        StatusMessage = null;
        var submittedYouTrackToken = YouTrackToken;
        var submittedYouTrackBaseUrl = YouTrackBaseUrl;
        return AddAccountAsync(
            svc => svc.AddYouTrackAccountAsync(submittedYouTrackToken.Trim(), submittedYouTrackBaseUrl.Trim()),
            clearSubmittedToken: () =>
            {
                if (YouTrackToken == submittedYouTrackToken)
                {
                    YouTrackToken = string.Empty;
                }
            },
            submittedFields: new Dictionary<string, string>
            {
                [nameof(YouTrackBaseUrl)] = submittedYouTrackBaseUrl,
            },
            syncIssues: true);
    }

    /// <summary>
    /// A null account does nothing. Removal leaves form fields and baselines as they are and only
    /// reloads the account list.
    /// </summary>
    [RelayCommand]
    private Task RemoveAsync(IntegrationAccountListItem? account)
    {
        if (account is null)
        {
            return System.Threading.Tasks.Task.CompletedTask;
        }

        return RunSettingsActionAsync(
            async () =>
            {
                using var scope = _scopeFactory.CreateScope();
                var service = scope.ServiceProvider.GetRequiredService<IIntegrationAccountService>();
                await service.RemoveAsync(account.Id);
                StatusMessage = $"Removed {account.DisplayName}.";
            },
            refreshView: () => ReloadAccountsAsync());
    }

    /// <summary>
    /// Does nothing when no host has set RequestClose.
    /// </summary>
    [RelayCommand]
    private void Close() => RequestClose?.Invoke();
}
