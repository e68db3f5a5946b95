/*
 * Presents one connected integration account as a row on the integrations settings page, wrapping
 * an IntegrationAccountListItem and forwarding every action (sync, removal, token replacement,
 * panel toggling) to the owning page view model, which receives the row itself. Flags set from
 * sync problems decide the status label and whether the replace-token button or form shows. The
 * row subscribes to its inbox filter row and task status rows so their summaries and accessible
 * names refresh when those rows change. Update swaps in fresh item data, and Detach drops those
 * subscriptions and cancels any token check still running.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.Domain.Enums;

namespace Zensavex.App.ViewModels;

public partial class AccountSettingsRowViewModel : ObservableObject
{
    /// <summary>
    /// Every command forwards here with this row as the argument.
    /// </summary>
    private readonly IntegrationsSettingsViewModel _page;
    /// <summary>
    /// Kept so the handler can be taken off the previous filter row when InboxFilter is replaced.
    /// </summary>
    private InboxTypeFilterRow? _watchedFilter;

    internal AccountSettingsRowViewModel(IntegrationAccountListItem item, IntegrationsSettingsViewModel page)
    {
        _page = page;
        _item = item;
        // The email field starts at the stored address, and a null address becomes empty;
        // HasPendingText compares against this same value.
        ReplaceEmail = item.UserEmail ?? string.Empty;
        // Submitting the removal form through the keys does nothing; only cancel is routed, to the
        // page. The replace keys submit through the command, and cancel goes through
        // CancelReplace.
        RemovalKeys = new SettingsFormKeys(() => IsConfirmingRemoval,
            () => Task.CompletedTask,
            () => _page.CancelRemoval(this));
        ReplaceKeys = new SettingsFormKeys(() => IsReplacingToken,
            () => SubmitReplaceTokenCommand.ExecuteAsync(null),
            CancelReplace);
    }

    public SettingsSaveState ActionState { get; } = new();
    public SettingsSaveState SyncState { get; } = new();
    /// <summary>
    /// Starts as a completed task, so awaiting it before any sync is assigned returns at once.
    /// </summary>
    internal Task Sync { get; set; } = Task.CompletedTask;

    private IntegrationAccountListItem _item;

    public IntegrationAccountListItem Item => _item;
    public Guid Id => _item.Id;
    public ProviderKind Provider => _item.Provider;
    public string ProviderName => AccountProblemLines.ProviderName(Provider);
    public string DisplayName => _item.DisplayName;
    public bool IsJira => Provider == ProviderKind.Jira;
    public string Initial => AvatarInitial.Of(DisplayName);

    public string MetaLine
    {
        get
        {
            // For a GitHub account on the public API with a LinkedVia of "x" and a verified time,
            // this yields "github.com · via x · verified" followed by the date; an empty or null
            // LinkedVia adds nothing.
            var host = WebHost(Provider, _item.BaseUrl);
            host = host + (LinkedVia is { Length: > 0 } linkedVia ? " · via " + linkedVia : "");
            return _item.LastVerifiedAt is { } verified ? host + " · verified " + VerifiedDate(verified, _page.Now) : host;
        }
    }

    public string? LinkedVia => _item.LinkedVia;
    public string MoreActionsName => "More actions for " + DisplayName;

    internal void Update(IntegrationAccountListItem item)
    {
        _item = item;
        // An empty property name tells bindings that every property changed, since almost every
        // getter here reads _item.
        OnPropertyChanged(string.Empty);
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowReplaceTokenButton), nameof(NeedsAttention), nameof(StatusLabel))]
    private bool isTokenRefused;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NeedsAttention), nameof(StatusLabel))]
    private bool hasNoAccess;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusLabel))]
    private bool isRateLimited;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasProblemLines), nameof(ShowReplaceTokenButton), nameof(StatusLabel))]
    private IReadOnlyList<AccountProblemLine> problemLines = [];

    public bool HasProblemLines => ProblemLines.Count > 0;
    public bool NeedsAttention => IsTokenRefused || HasNoAccess;
    /// <summary>
    /// Precedence runs refused, then no access, then rate limited, then the verified date, and
    /// otherwise "Connected", so a refused token hides a rate limit.
    /// </summary>
    public string StatusLabel => IsTokenRefused ? "Refused at the last sync"
        : HasNoAccess ? "No access at the last sync"
        : IsRateLimited ? "Limited for now"
        : _item.LastVerifiedAt is { } v ? "Verified " + VerifiedDate(v, _page.Now) : "Connected";

    [ObservableProperty]
    private string? notice;

    [ObservableProperty]
    private string? actionLabel;

    internal void ApplyProblems(IReadOnlyList<AccountSyncProblemInfo> problems, DateTime utcNow)
    {
        // Only the authentication refusal earns the replace-the-token control: that is what
        // the first line literally tells someone to do. The other two kinds explain a limit,
        // not a credential, so offering a token paste there would be a lie about the fix.
        IsTokenRefused = problems.Any(p => p.Kind == AccountSyncProblemKind.TokenRefused);
        HasNoAccess = problems.Any(p => p.Kind == AccountSyncProblemKind.NoAccess);
        IsRateLimited = problems.Any(p => p.Kind == AccountSyncProblemKind.RateLimited);
        // Set after the three flags so its dependent notifications see the final flag values.
        ProblemLines = AccountProblemLines.For(Provider, _item.BaseUrl, problems, utcNow, LinkedVia);
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowReplaceTokenButton), nameof(ShowAccountRow), nameof(ShowReplaceForm))]
    private bool isConfirmingRemoval;

    internal bool SyncCoversAllFeeds { get; set; }
    internal bool SyncIsQuiet { get; set; }

    public string SyncRetryName => "Retry syncing " + DisplayName;

    [RelayCommand]
    private Task SyncNowAsync() => _page.SyncNowAsync(this);

    public const string SyncingLabel = "Syncing…";

    public bool ShowAccountRow => !IsConfirmingRemoval;
    public string RemovalTitle => "Remove " + DisplayName + " from Zensavex?";
    public const string RemovalBody = "Its pull requests and issues leave your Inbox, its Inbox filters are forgotten and its token is deleted from the keychain. Your repositories and workspaces stay as they are.";
    public SettingsFormKeys RemovalKeys { get; }

    [RelayCommand]
    private void AskRemove() => _page.BeginRemoval(this);

    [RelayCommand]
    private void CancelRemove() => _page.CancelRemoval(this);

    [RelayCommand]
    private Task RemoveAsync() => _page.RemoveAccountAsync(this);

    /// <summary>
    /// Hidden while the replace form is already open or while the row is asking to confirm removal.
    /// </summary>
    public bool ShowReplaceTokenButton => IsTokenRefused && !IsReplacingToken && !IsConfirmingRemoval;
    public bool ShowReplaceForm => IsReplacingToken && !IsConfirmingRemoval;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowReplaceTokenButton), nameof(ShowReplaceForm), nameof(HasPendingText))]
    private bool isReplacingToken;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReplaceButtonLabel), nameof(ShowReplaceHelper), nameof(ReplaceSubmitName))]
    [NotifyCanExecuteChangedFor(nameof(SubmitReplaceTokenCommand))]
    private bool isReplaceBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingText))]
    private string replaceToken = string.Empty;

    [ObservableProperty]
    private string? replaceError;

    [ObservableProperty]
    private string? replaceEmailError;

    public SettingsSaveState ReplaceState { get; } = new();
    internal CancellationTokenSource? ReplaceCancellation { get; set; }
    public SettingsFormKeys ReplaceKeys { get; }

    public string ReplaceTokenLabel => Provider switch
    {
        ProviderKind.Jira => JiraDeploymentHint.FromHost(_item.BaseUrl) == JiraDeploymentKind.Cloud ? "Access token" : "API token",
        ProviderKind.AzureDevOps => "API key",
        _ => "New token",
    };

    public string ReplaceTokenName => "New token for " + DisplayName;
    public string ReplaceButtonLabel => IsReplaceBusy ? "Verifying…" : "Replace token";
    public string ReplaceSubmitName => IsReplaceBusy ? "Verifying the token for " + DisplayName + "…" : "Replace token for " + DisplayName;
    public string ReplaceCancelName => "Cancel replacing the token for " + DisplayName;
    public string ReplaceRetryName => "Retry replacing the token for " + DisplayName;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingText))]
    private string replaceEmail = string.Empty;

    public bool ShowReplaceHelper => IsReplaceBusy;
    public string ReplaceHelper => "Cancel stops the check. Nothing is saved until " + ProviderName + " answers.";
    /// <summary>
    /// True only while the form is open and the user has typed a non-blank token or, for Jira only,
    /// changed the email away from the stored one.
    /// </summary>
    public bool HasPendingText => IsReplacingToken && (!string.IsNullOrWhiteSpace(ReplaceToken)
        || (IsJira && ReplaceEmail != (_item.UserEmail ?? string.Empty)));

    [RelayCommand]
    private void StartReplaceToken()
    {
        // Removal confirmation is closed first, because ShowReplaceForm stays false while removal
        // is being confirmed.
        if (IsConfirmingRemoval) _page.CancelRemoval(this);
        ReplaceError = null;
        ReplaceEmailError = null;
        IsReplacingToken = true;
    }

    [RelayCommand(CanExecute = nameof(CanSubmitReplace))]
    private Task SubmitReplaceTokenAsync() => _page.ReplaceTokenAsync(this);

    /// <summary>
    /// Re-evaluated whenever IsReplaceBusy changes, so the submit stays disabled while a check
    /// runs.
    /// </summary>
    private bool CanSubmitReplace() => !IsReplaceBusy;

    [RelayCommand]
    private void CancelReplace()
    {
        // While a check is running, cancel only signals the token source and leaves the typed
        // values in place; otherwise it clears the form and closes it.
        if (IsReplaceBusy)
        {
            ReplaceCancellation?.Cancel();
        }
        else
        {
            DiscardReplace();
        }
    }

    internal void DiscardReplace()
    {
        ReplaceToken = string.Empty;
        // Reset to the stored email, not to empty, so HasPendingText becomes false again for Jira.
        ReplaceEmail = _item.UserEmail ?? string.Empty;
        ReplaceError = null;
        ReplaceEmailError = null;
        IsReplacingToken = false;
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FiltersSummary), nameof(FiltersLinkName), nameof(OpenFilters))]
    private InboxTypeFilterRow? inboxFilter;

    public bool IsFiltersOpen => OpenPanel == AccountPanel.Filters;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OpenFiltersError))]
    private string? filtersError;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TaskStatusSummary), nameof(TaskStatusLinkName), nameof(OpenStatus))]
    private IReadOnlyList<TaskAutomationSettingsRow> statusRows = [];

    private IReadOnlyList<TaskAutomationSettingsRow> _watchedStatusRows = [];

    public bool IsTaskStatusOpen => OpenPanel == AccountPanel.TaskStatus;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OpenStatusError))]
    private string? statusError;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFiltersOpen), nameof(IsTaskStatusOpen),
        nameof(OpenFilters), nameof(OpenStatus), nameof(OpenFiltersError), nameof(OpenStatusError),
        nameof(FiltersSeparator), nameof(TaskStatusSeparator))]
    private AccountPanel openPanel;

    public InboxTypeFilterRow? OpenFilters => IsFiltersOpen ? InboxFilter : null;

    /// <summary>
    /// A new TaskStatusPanel is built on each read, and null is returned when the panel is closed
    /// or there are no rows.
    /// </summary>
    public TaskStatusPanel? OpenStatus => IsTaskStatusOpen && StatusRows.Count > 0 ? new TaskStatusPanel(StatusRows) : null;
    public string? OpenFiltersError => IsFiltersOpen ? FiltersError : null;
    public string? OpenStatusError => IsTaskStatusOpen ? StatusError : null;
    /// <summary>
    /// A null filter row is shown as a load failure.
    /// </summary>
    public string FiltersSummary => InboxFilter?.Summary ?? "couldn't load";
    public string TaskStatusSummary => StatusRows.Count == 0 ? "couldn't load" : TaskAutomationSettingsRow.SummaryOf(StatusRows);
    /// <summary>
    /// The separator is a plain space when the panel is open and a colon when it is closed.
    /// </summary>
    public string FiltersSeparator => IsFiltersOpen ? " " : ": ";
    public string TaskStatusSeparator => IsTaskStatusOpen ? " " : ": ";
    public string FiltersLinkName => "Inbox filters for " + DisplayName + ": " + FiltersSummary;
    public string TaskStatusLinkName => "Task status for " + DisplayName + ": " + TaskStatusSummary;

    [RelayCommand]
    private void ToggleFilters() => _page.TogglePanel(this, AccountPanel.Filters);

    [RelayCommand]
    private void ToggleTaskStatus() => _page.TogglePanel(this, AccountPanel.TaskStatus);

    /// <summary>
    /// Typing a new token clears the previous error for that field; the email handler does the same
    /// for its own error.
    /// </summary>
    partial void OnReplaceTokenChanged(string value)
    {
        ReplaceError = null;
    }

    partial void OnReplaceEmailChanged(string value)
    {
        ReplaceEmailError = null;
    }

    partial void OnInboxFilterChanged(InboxTypeFilterRow? value)
    {
        // The old row is unsubscribed before the new one is subscribed, so a replaced row can no
        // longer raise summary updates here.
        if (_watchedFilter is not null) _watchedFilter.PropertyChanged -= OnFilterChanged;
        _watchedFilter = value;
        if (value is not null) value.PropertyChanged += OnFilterChanged;
    }

    partial void OnStatusRowsChanged(IReadOnlyList<TaskAutomationSettingsRow> value)
    {
        // Same swap for the status rows: every old row is unsubscribed and every new row
        // subscribed.
        foreach (var row in _watchedStatusRows) row.PropertyChanged -= OnStatusRowChanged;
        _watchedStatusRows = value;
        foreach (var row in value) row.PropertyChanged += OnStatusRowChanged;
    }

    private void OnFilterChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null or empty name means all properties changed, so it is treated like a Summary
        // change.
        if (e.PropertyName is nameof(InboxTypeFilterRow.Summary) or null or "")
        {
            OnPropertyChanged(nameof(FiltersSummary));
            OnPropertyChanged(nameof(FiltersLinkName));
        }
    }

    private void OnStatusRowChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only the mode and remembered status feed the summary; other row changes are ignored.
        if (e.PropertyName is nameof(TaskAutomationSettingsRow.SelectedMode)
            or nameof(TaskAutomationSettingsRow.RememberedStatus) or null or "")
        {
            OnPropertyChanged(nameof(TaskStatusSummary));
            OnPropertyChanged(nameof(TaskStatusLinkName));
        }
    }

    internal void Detach()
    {
        // Assigning through the properties runs the change hooks, which remove the event handlers
        // from the old rows.
        InboxFilter = null;
        StatusRows = [];
        ReplaceCancellation?.Cancel();
    }

    public static string WebHost(ProviderKind provider, string baseUrl)
    {
        // A base URL that does not parse as absolute, or has no host, is returned unchanged.
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri) || uri.Host.Length == 0) return baseUrl;
        var host = uri.Host;
        // The public GitHub API host is shown as the site host, with its path dropped.
        if (provider == ProviderKind.GitHub && host.Equals("api.github.com", StringComparison.OrdinalIgnoreCase)) return "github.com";
        if (provider == ProviderKind.AzureDevOps)
            return host.StartsWith("api.", StringComparison.OrdinalIgnoreCase) ? host[4..] : host;
        var path = uri.AbsolutePath.TrimEnd('/');
        // For other GitHub hosts a trailing "/api/v3" is removed, so host plus "/api/v3/" shows as
        // the bare host, while any earlier path segments are kept.
        if (provider == ProviderKind.GitHub && path.EndsWith("/api/v3", StringComparison.OrdinalIgnoreCase))
            path = path[..^"/api/v3".Length];
        return path.Length == 0 ? host : host + path;
    }

    internal static string VerifiedDate(DateTime verified, DateTime now)
    {
        // Local times are kept; Utc and Unspecified values are both treated as UTC and converted
        // to local.
        var date = verified.Kind == DateTimeKind.Local ? verified : DateTime.SpecifyKind(verified, DateTimeKind.Utc).ToLocalTime();
        // The year is left out when it matches the year of now in local time, giving "MMM d";
        // otherwise ", yyyy" is added, in invariant culture month names.
        var format = date.Year == now.ToLocalTime().Year ? "MMM d" : "MMM d, yyyy";
        return date.ToString(format, System.Globalization.CultureInfo.InvariantCulture);
    }
}
