using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Zensavex.Domain.ValueObjects;
using Zensavex.App.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The Inbox panel: a single GitHub-style list of assigned work — assigned issues plus
/// agent notifications, interleaved by recency. Rows
/// are flat and skimmable, with a sectioned detail on the right. If an external system says
/// someone should look at something, it shows up here.
/// </summary>
public partial class InboxPanelViewModel : ViewModelBase
{
    private readonly IServiceScopeFactory? _scopeFactory;
    private readonly IIssueSyncNotifier? _syncNotifier;
    private readonly ISoundPlayer? _soundPlayer;
    private readonly IEventLogService? _eventLog;
    private readonly DispatcherTimer? _refreshTimer;

    private Task? _syncLoop;
    private bool _resyncRequested;
    private volatile bool _pendingInboxSound;
    private int _archiveLoadVersion;
    private int _snoozedLoadVersion;
    private (Guid EntityId, DateTime Expiry)? _pendingFocus;
    private (string Label, Func<Task> Revert)? _lastUndo;

    internal static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(1);
    internal static readonly TimeSpan FocusPendingWindow = TimeSpan.FromMinutes(2);

    public string Header => "Inbox";

    public string Subtitle
    {
        get
        {
            var count = SelectedPane == InboxPane.Snoozed ? SnoozedCount
                : SelectedPane == InboxPane.Archive ? ArchivedCount
                : AllCount;
            var noun = count == 1 ? "1 item" : $"{count} items";
            // The unread count is shown only on the Inbox pane.
            return IsInboxPane && UnreadCount > 0
                ? $"{UnreadCount} unread · {noun}"
                : noun;
        }
    }

    /// <summary>Same verb as every other Refresh button in the app.</summary>
    public string ActionLabel => "Refresh";

    /// <summary>
    /// Provider reads that are failing right now. Empty when every account synced.
    /// A failed read is **indistinguishable from** "no work today" to a skimming user
    /// (`tech-design/inbox-panel.md` § Provider read failures) — so the list calls it out
    /// while this is non-empty.
    /// </summary>
    public bool HasSyncFailures => SyncFailures.Count > 0;

    public string SyncFailureLabel
    {
        get
        {
            // One failure names its provider. Two or more show only a count.
            var n = SyncFailures.Count;
            return n switch
            {
                0 => string.Empty,
                1 => InboxRowFactory.ProviderLabel(SyncFailures[0].Provider) + " isn't syncing",
                _ => $"{n} accounts aren't syncing",
            };
        }
    }

    public string SyncFailureTooltip => FormatSyncFailures(SyncFailures);

    /// <summary>
    /// One block per failure: provider, account name and host (not the raw URL), then the
    /// provider's message.
    /// </summary>
    internal static string FormatSyncFailures(IReadOnlyList<AccountSyncFailure> failures)
    {
        if (failures.Count == 0) return string.Empty;

        var sb = new System.Text.StringBuilder(
            "The Inbox shows what was last fetched. The last sync failed for:");
        foreach (var f in failures)
        {
            var host = Uri.TryCreate(f.BaseUrl, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.Host)
                ? uri.Host + uri.AbsolutePath.TrimEnd('/')
                : f.BaseUrl; // SSH has no usable host here — ship what there is
            var who = InboxRowFactory.ProviderLabel(f.Provider);
            // Empty parts are left out, so there is never a doubled separator.
            var account = new[] { who, f.DisplayName, host }.Where(p => !string.IsNullOrWhiteSpace(p));
            sb.Append("\n\n").Append(string.Join(" · ", account)).Append('\n').Append(f.Message);
        }
        sb.Append("\n\nCheck the account in Settings > Accounts, or your network / VPN.");
        return sb.ToString();
    }

    /// <summary>Issue sync and PR sync both run; a username is usually on one provider only, so dedupe.</summary>
    internal static IReadOnlyList<AccountSyncFailure> MergeFailures(
        params IReadOnlyList<AccountSyncFailure>[] lists) =>
        lists.SelectMany(l => l).DistinctBy(f => f.AccountId).ToList();

    /// <summary>Bounds of the draggable list pane; below <see cref="NarrowListWidth"/> rows compact.</summary>
    private const double ListMinWidth = 320;
    private const double ListMaxWidth = 720;
    private const double NarrowListWidth = 440;

    public bool IsListNarrow => ListWidth < NarrowListWidth;
    public int AiCount => _agentRows.Count;
    public int PrCount => _prRows.Count;

    /// <summary>
    /// Placeholder rows are excluded from the All and Tasks counts (product-spec/inbox-panel.md §6, §8).
    /// </summary>
    private int ActionableTaskCount => _taskRows.Count(t => !t.IsPlaceholder);
    public int TasksCount => ActionableTaskCount;
    public int AllCount => ActionableTaskCount + _prRows.Count + _agentRows.Count;

    public int UnreadCount => _taskRows.Count(t => t.IsUnread && !t.IsPlaceholder)
                              + _prRows.Count(p => p.IsUnread)
                              + _agentRows.Count(a => a.IsUnread);

    /// <summary>
    /// Pinned rows in the visible Inbox list — zero on the Snoozed and Archive panes
    /// (product-spec/inbox-panel.md §§ 12, 15).
    /// </summary>
    public int PinnedCount => SelectedPane == InboxPane.Inbox
        ? VisibleEvents.Count(r => r.IsPinned)
        : 0;

    /// <summary>
    /// True when the current pane shows nothing. `VisibleEvents` raises no count
    /// notifications of its own, so this is raised together with the counts.
    /// </summary>
    public bool HasNoEvents => VisibleEvents.Count == 0;

    public int ArchivedCount => _archivedTaskRows.Count + _archivedPrRows.Count + _archivedAgentRows.Count;
    public int SnoozedCount => _snoozedTaskRows.Count + _snoozedPrRows.Count;

    public bool IsAllTab
    {
        get => SelectedTab == InboxTab.All;
        set { if (value) SelectedTab = InboxTab.All; }
    }

    public bool IsAiTab
    {
        get => SelectedTab == InboxTab.Ai;
        set { if (value) SelectedTab = InboxTab.Ai; }
    }

    public bool IsPrTab
    {
        get => SelectedTab == InboxTab.Pr;
        set { if (value) SelectedTab = InboxTab.Pr; }
    }

    public bool IsTasksTab
    {
        get => SelectedTab == InboxTab.Tasks;
        set { if (value) SelectedTab = InboxTab.Tasks; }
    }

    public bool IsInboxPane
    {
        get => SelectedPane == InboxPane.Inbox;
        set { if (value) SelectedPane = InboxPane.Inbox; }
    }

    public bool IsSnoozedPane
    {
        get => SelectedPane == InboxPane.Snoozed;
        set { if (value) SelectedPane = InboxPane.Snoozed; }
    }

    public bool IsArchivePane
    {
        get => SelectedPane == InboxPane.Archive;
        set { if (value) SelectedPane = InboxPane.Archive; }
    }

    // Announce keys seen on the last agent rebuild; a key missing from here is new
    // and rings the inbox sound.
    private readonly HashSet<string> _knownAgentKeys = new(StringComparer.Ordinal);

    /// <summary>The full, filter-independent set. The tab selection picks the subset shown.</summary>
    private readonly List<InboxRowViewModel> _taskRows = new();
    private readonly List<InboxRowViewModel> _prRows = new();
    private readonly List<InboxRowViewModel> _agentRows = new();
    private readonly List<InboxRowViewModel> _archivedTaskRows = new();
    private readonly List<InboxRowViewModel> _archivedPrRows = new();
    private readonly List<InboxRowViewModel> _archivedAgentRows = new();
    private readonly List<InboxRowViewModel> _snoozedTaskRows = new();
    private readonly List<InboxRowViewModel> _snoozedPrRows = new();
    private readonly Dictionary<string, AgentInboxSession> _agentSessions = new(StringComparer.Ordinal);
    /// <summary>Which tasks show their children — session-only, no column (inbox-panel.md §4).</summary>
    private readonly HashSet<Guid> _expandedTaskIds = new();
    /// <summary>
    /// Rows opened this session, so they read as read until something newer arrives
    /// (product-spec/inbox-panel.md §12).
    /// Keyed by `StableKey`, valued by the time the row was read; a row stops
    /// being read once its `NewSince` moves past it.
    /// </summary>
    private readonly Dictionary<string, DateTime> _readOverrides = new(StringComparer.Ordinal);
    public ObservableCollection<InboxRowViewModel> VisibleEvents { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAllTab), nameof(IsAiTab), nameof(IsPrTab), nameof(IsTasksTab))]
    private InboxTab selectedTab = InboxTab.All;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsInboxPane), nameof(IsSnoozedPane), nameof(IsArchivePane), nameof(Subtitle))]
    private InboxPane selectedPane = InboxPane.Inbox;

    [ObservableProperty]
    private InboxRowViewModel? selectedRow;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsListNarrow))]
    private double listWidth = 560;

    [ObservableProperty]
    private bool isTaskSelected;

    [ObservableProperty]
    private bool isStartWorkspaceVisible;

    [ObservableProperty]
    private bool canStartWorkspace;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSyncFailures), nameof(SyncFailureLabel), nameof(SyncFailureTooltip))]
    private IReadOnlyList<AccountSyncFailure> syncFailures = Array.Empty<AccountSyncFailure>();

    [ObservableProperty]
    private string startWorkspaceTooltip = string.Empty;

    /// <summary>
    /// The button's caption, kept in step with what it will do: a PR whose workspace already
    /// exists reads "Open workspace" rather than promising a start.
    /// </summary>
    [ObservableProperty]
    private string startWorkspaceLabel = StartLabel;

    private const string StartLabel = "Start workspace";
    private const string OpenLabel = "Open workspace";

    /// <summary>
    /// The repository the current start-workspace action prepares, resolved when the selection
    /// changes and read by <see cref="StartWorkspaceCommand"/>.
    /// </summary>
    private Guid? _startWorkspaceRepoId;
    private string? _startWorkspaceExistingPath;
    private Guid? _linkedPullRequestId;

    /// <summary>
    /// The primary action button, resolved with the row and read by
    /// <see cref="RunPrimaryCommand"/>, so the command runs exactly what the button showed.
    /// </summary>
    [ObservableProperty]
    private string primaryLabel = string.Empty;

    [ObservableProperty]
    private bool canRunPrimary;

    [ObservableProperty]
    private string primaryTooltip = string.Empty;

    private InboxPrimaryAction _resolvedPrimary = InboxPrimaryAction.OpenUrl;

    /// <summary>
    /// Whether the Inbox page is current on the shell's carousel — a VM that does not know
    /// the page is offscreen has marked what the user was watching the instant it loaded
    /// (AGENTS.md, "A selection that means 'seen' must know the page is on screen").
    /// </summary>
    [ObservableProperty]
    private bool isOnScreen = true;

    /// <summary>Welcome / Workspaces / Polish popover state.</summary>
    [ObservableProperty]
    private OnboardingViewModel onboarding = new();

    /// <summary>
    /// Selecting an unread row reads it — and a row already selected when the page
    /// comes on screen counts too.
    /// Keyed per row: rebuilds raise `SelectedRow`'s change too, and must not move
    /// the read markers of the selection they rebuilt.
    /// </summary>
    private string? _selectedKey;

    /// <summary>Most passes <see cref="StripImages"/> makes; each pass peels one level of nested image syntax.</summary>
    private const int MaxImageNesting = 8;

    partial void OnSelectedTabChanged(InboxTab value) => ApplyFilter();

    partial void OnSelectedPaneChanged(InboxPane value)
    {
        // Bumping the version discards any archive load still running, so it can't overwrite the
        // pane that is now shown.
        _archiveLoadVersion++;
        ApplyFilter();
        if (value == InboxPane.Archive)
        {
            _ = LoadArchiveAsync();
            return;
        }
        if (value == InboxPane.Snoozed)
        {
            _ = LoadSnoozedAsync();
        }
    }

    partial void OnSelectedRowChanged(InboxRowViewModel? value)
    {
        _ = UpdateStartWorkspaceStateAsync(value);
        var key = value?.StableKey;
        // Compares stable keys, not row objects, so a rebuild that re-selects the same item
        // doesn't stamp it read again.
        var changed = !string.Equals(key, _selectedKey, StringComparison.Ordinal);
        _selectedKey = key;
        // Selections made while the page is offscreen are not marked read. OnIsOnScreenChanged
        // reads them once the page shows.
        if (changed && IsOnScreen)
        {
            MarkRead(value);
        }
    }

    partial void OnIsOnScreenChanged(bool value)
    {
        if (value)
        {
            MarkRead(SelectedRow);
        }
    }

    public InboxPanelViewModel()
    {
        // Design-time panel: no services, so loads and refreshes do nothing.
    }

    /// <summary>
    /// Production constructor: subscribes to the sync notifier and periodically refreshes.
    /// Assigned rows, their PRs, and agent notifications share one list
    /// (product-spec/inbox-panel.md). Agent rows arrive through `ApplyAgentEvent`.
    /// </summary>
    /// <param name="isOnScreen">
    /// Whether the Inbox page is the one on screen, as the shell knows it. A panel created
    /// while another page is showing is loaded but NOT in view, and must not mark what it
    /// loaded (AGENTS.md: "A selection that means 'seen' must know the page is on screen").
    /// </param>
    public InboxPanelViewModel(IServiceScopeFactory scopeFactory, bool isOnScreen = true)
    {
        _scopeFactory = scopeFactory;
        IsOnScreen = isOnScreen;

        // Only the notifier is required, so construction fails without it. The sound player and
        // event log are optional.
        using (var scope = scopeFactory.CreateScope())
        {
            // The services are taken from a scope that is disposed right after. These must live on
            // their own.
            _syncNotifier = scope.ServiceProvider.GetRequiredService<IIssueSyncNotifier>();
            _soundPlayer = scope.ServiceProvider.GetService<ISoundPlayer>();
            _eventLog = scope.ServiceProvider.GetService<IEventLogService>();
        }

        _syncNotifier.IssuesChanged += OnIssuesChanged;
        if (_eventLog is not null)
        {
            _eventLog.EntryAdded += OnEventLogEntryAdded;
        }
        _ = RestoreListWidthAsync();
        _ = LoadIssuesAsync();
        _ = LoadPrsAsync();
        _ = LoadSnoozedAsync();
        _ = LoadArchiveAsync();

        // A bare Avalonia Application (no desktop lifetime) has no dispatcher for the
        // timer — skip it there; the manual refresh button still works.
        if (global::Avalonia.Application.Current is not null)
        {
            _refreshTimer = new DispatcherTimer { Interval = RefreshInterval };
            _refreshTimer.Tick += OnRefreshTick;
            _refreshTimer.Start();
        }
    }

    /// <summary>
    /// Persists the list-pane width through <c>ISettingsService</c> as
    /// <c>ui.inboxListWidth</c>;
    /// <c>RestoreListWidthAsync</c> reads it back on construction. <c>ISettingsService</c>
    /// lives in a scoped service provider, so we build a scope per save rather than holding a
    /// reference (AGENTS.md, Service Lifetime). Failures are swallowed — a lost drag should
    /// never show as an error.
    /// </summary>
    internal async Task PersistListWidthAsync()
    {
        if (_scopeFactory is null) return;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var settings = scope.ServiceProvider.GetService<ISettingsService>();
            if (settings is null) return;
            await settings.SetAsync(
                "ui.inboxListWidth",
                ListWidth.ToString(CultureInfo.InvariantCulture));
        }
        catch
        {
            // Persistence is best-effort — UI preferences shouldn't break the app.
        }
    }

    private async Task RestoreListWidthAsync()
    {
        if (_scopeFactory is null) return;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var settings = scope.ServiceProvider.GetService<ISettingsService>();
            if (settings is null) return;

            var stored = await settings.GetAsync("ui.inboxListWidth");
            if (!double.TryParse(stored, NumberStyles.Float, CultureInfo.InvariantCulture, out var width)) return;
            // Rejects NaN and infinity, which TryParse accepts.
            if (!double.IsFinite(width)) return;

            // The stored width is clamped to 320–720, so a bad value can't hide the list.
            ListWidth = Math.Clamp(width, ListMinWidth, ListMaxWidth);
        }
        catch
        {
            // Default applies; never block or throw on a settings read.
        }
    }

    private void OnIssuesChanged(object? sender, EventArgs e)
    {
        // Reload on the UI thread: the rows are bound to the view.
        Dispatcher.UIThread.Post(async () => await ReloadAllAsync());
    }

    private void OnEventLogEntryAdded(EventLogEntry entry)
    {
        // A new inbox item was recorded; the next full reload rings the inbox sound.
        if (entry.Category == "inbox.newItem")
        {
            _pendingInboxSound = true;
        }
    }

    // async void: a DispatcherTimer tick handler can't be a Task-returning delegate.
    private async void OnRefreshTick(object? sender, EventArgs e) => await RunScheduledRefreshAsync();

    /// <summary>
    /// One pass of the periodic refresh — an external sync, then a reload of every pane. A tick
    /// that finds a sync already in flight is skipped, so it can never pile a second sync onto
    /// one the user started a second ago.
    /// </summary>
    internal async Task RunScheduledRefreshAsync()
    {
        // A tick during a sync is skipped outright. It doesn't queue a resync the way a manual
        // refresh does.
        if (_syncLoop is { IsCompleted: false }) return;
        await SyncProvidersAsync();
        await ReloadAllAsync();
    }

    /// <summary>
    /// Re-loads what the Inbox shows — assigned, PRs, snoozed and archive — and rebuilds the
    /// agent rows, then hands a pending focus to another pane if its item landed there.
    /// Used by the sync notifier, the periodic timer and the Refresh button
    /// (product-spec/inbox-panel.md §22).
    /// </summary>
    private async Task ReloadAllAsync()
    {
        await LoadIssuesAsync();
        await LoadPrsAsync();
        RebuildAgentRows();
        await LoadSnoozedAsync();
        await LoadArchiveAsync();
        // Runs after every pane is loaded, so a deep link can find its item in Snoozed or Archive.
        TrySelectPendingFocusElsewhere();
        // Ring once for whatever new items were recorded since the last reload.
        if (_pendingInboxSound)
        {
            _pendingInboxSound = false;
            _ = PlayInboxSoundAsync();
        }
    }

    /// <summary>
    /// One sync at a time, and a request that lands mid-sync earns one more pass
    /// (`tech-design/inbox-panel.md` § Connect/edit resync). Never runs inside the account
    /// UI's call: a sync walks every repo.
    /// </summary>
    private Task SyncProvidersAsync()
    {
        if (_scopeFactory is null) return Task.CompletedTask;
        // While a sync is running, a new request sets a flag and returns the running task. The
        // loop then makes exactly one more pass however many requests came in.
        if (_syncLoop is { IsCompleted: false })
        {
            _resyncRequested = true;
            return _syncLoop;
        }
        return _syncLoop = RunSyncLoopAsync();
    }

    private async Task RunSyncLoopAsync()
    {
        IsBusy = true;
        try
        {
            do
            {
                // The flag is cleared before the pass, so a request that arrives during this pass
                // starts another pass.
                _resyncRequested = false;
                await SyncOnceAsync();
            }
            while (_resyncRequested);
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Pulls issues, PRs and review notifications from the mapped external systems and records
    /// which accounts failed. Failures are swallowed: a background sync shouldn't block the UI.
    /// Never runs concurrently with itself — only <see cref="SyncProvidersAsync"/> starts one.
    /// </summary>
    private async Task SyncOnceAsync()
    {
        try
        {
            using var scope = _scopeFactory!.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<IIssueService>();
            var issues = await svc.SyncAllAsync();
            var prSync = scope.ServiceProvider.GetRequiredService<IInboxPrService>();
            var prs = await prSync.SyncAllAsync();
            var reviewSync = scope.ServiceProvider.GetRequiredService<IPrReviewNotificationService>();
            var reviews = await reviewSync.SyncAllAsync();
            // On an unexpected exception this isn't reached, and the earlier failure list stays
            // shown.
            SyncFailures = MergeFailures(issues.Failures, prs.Failures, reviews.Failures);
        }
        catch
        {
            // Keep per-account problems framed as sync state ("Connection failed", "gh failed"),
            // but do not let an unexpected coordinator failure become an unobserved task failure.
        }
    }

    /// <summary>
    /// Cleans up the notifier and event-log subscriptions and the refresh timer when the panel
    /// is no longer in use, so none of them outlives the page (AGENTS.md, Services and VM
    /// Lifetimes). Also safe on the parameterless design-time constructor (the fields are null there).
    /// </summary>
    public void Unsubscribe()
    {
        if (_syncNotifier is not null)
            _syncNotifier.IssuesChanged -= OnIssuesChanged;
        if (_eventLog is not null)
            _eventLog.EntryAdded -= OnEventLogEntryAdded;
        if (_refreshTimer is not null)
        {
            _refreshTimer.Stop();
            _refreshTimer.Tick -= OnRefreshTick;
        }
    }

    [RelayCommand]
    private async Task Refresh()
    {
        await SyncProvidersAsync();
        await ReloadAllAsync();
    }

    /// <summary>
    /// Populates the task rows from the mapped external systems — assigned issues only,
    /// interleaved with PRs and agent
    /// notifications by <see cref="ApplyFilter"/>. Failures are swallowed unless asked for:
    /// a panel that fails to load shows empty rather than blowing up the Inbox page.
    /// </summary>
    public async Task LoadIssuesAsync(bool throwOnError = false)
    {
        if (_scopeFactory is null) return;
        IReadOnlyList<AssignedIssueListItem> items;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<IIssueService>();
            items = await svc.ListAssignedAsync();
        }
        catch
        {
            // A caller that must know the load failed asks for the exception.
            if (throwOnError) throw;
            return;
        }

        _taskRows.Clear();
        _taskRows.AddRange(items.Select(i => ApplyReadOverride(InboxRowFactory.FromIssue(i))));
        ApplyFilter();
    }

    /// <summary>
    /// Populates the PR rows from the mapped provider pull requests — the
    /// same list the PRs panel shows (providers.md §Read Surfaces), now
    /// interleaved alongside assigned issues and agent notifications.
    /// Failures are swallowed: a panel that
    /// fails to load shows empty rather than blowing up the Inbox page.
    /// </summary>
    public async Task LoadPrsAsync()
    {
        if (_scopeFactory is null) return;
        IReadOnlyList<InboxPrItem> items;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<IInboxPrService>();
            items = await svc.ListInboxAsync();
        }
        catch
        {
            return;
        }

        _prRows.Clear();
        _prRows.AddRange(items.Select(i => ApplyReadOverride(InboxRowFactory.FromPr(i))));
        ApplyFilter();
    }

    /// <summary>
    /// Populates the Archive pane from archived tasks, PRs and agent notifications. A load
    /// overtaken by a newer one is dropped. Failures are swallowed unless asked for: an
    /// Archive that fails to load shows empty rather than blowing up the Inbox page.
    /// </summary>
    public async Task LoadArchiveAsync(bool throwOnError = false)
    {
        if (_scopeFactory is null) return;
        // Each load takes a fresh number. A slower, older load that ends after a newer one finds
        // the number changed and drops its rows.
        var version = ++_archiveLoadVersion;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var issues = await scope.ServiceProvider.GetRequiredService<IIssueService>().ListArchivedAsync();
            var prs = await scope.ServiceProvider.GetRequiredService<IInboxPrService>().ListArchivedAsync();
            var agents = await scope.ServiceProvider.GetRequiredService<IInboxAgentArchiveService>().ListAsync();
            // Checked after all three awaits and before touching the lists, so a superseded load
            // changes nothing.
            if (version != _archiveLoadVersion) return;
            _archivedTaskRows.Clear();
            _archivedTaskRows.AddRange(issues.Select(i => InboxRowFactory.FromIssue(i, archived: true)));
            _archivedPrRows.Clear();
            _archivedPrRows.AddRange(prs.Select(p => InboxRowFactory.FromPr(p, archived: true)));
            _archivedAgentRows.Clear();
            _archivedAgentRows.AddRange(agents.Select(InboxRowFactory.FromArchivedAgent));
        }
        catch
        {
            // A caller that must know the load failed asks for the exception.
            if (throwOnError) throw;
        }

        // Also runs after a failed load, as long as this was still the newest load, so the pane
        // redraws from whatever rows it has.
        if (version == _archiveLoadVersion) ApplyFilter();
    }

    /// <summary>
    /// Populates the Snoozed pane from tasks and PRs that are currently snoozed
    /// (product-spec/inbox-panel.md §14).
    /// </summary>
    public async Task LoadSnoozedAsync()
    {
        if (_scopeFactory is null) return;
        var version = ++_snoozedLoadVersion;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var issues = await scope.ServiceProvider.GetRequiredService<IIssueService>().ListSnoozedAsync();
            var prs = await scope.ServiceProvider.GetRequiredService<IInboxPrService>().ListSnoozedAsync();
            if (version != _snoozedLoadVersion) return;
            _snoozedTaskRows.Clear();
            _snoozedTaskRows.AddRange(issues.Select(i => ApplyReadOverride(InboxRowFactory.FromIssue(i, snoozed: true))));
            _snoozedPrRows.Clear();
            _snoozedPrRows.AddRange(prs.Select(p => ApplyReadOverride(InboxRowFactory.FromPr(p, snoozed: true))));
        }
        catch
        {
            // A snoozed pane that fails to load shows empty rather than blowing up the Inbox.
        }

        if (version == _snoozedLoadVersion) ApplyFilter();
    }

    /// <summary>
    /// Keeps a row read this session read after a reload, until something newer than the
    /// read arrives — then the override is dropped.
    /// </summary>
    private InboxRowViewModel ApplyReadOverride(InboxRowViewModel row)
    {
        // The override only applies to rows the load says are unread. A NewSince after the read
        // time means new activity, so the override is dropped.
        if (row.IsUnread && _readOverrides.TryGetValue(row.StableKey, out var seen))
        {
            if (row.NewSince <= seen) row.IsUnread = false;
            else _readOverrides.Remove(row.StableKey);
        }
        return row;
    }

    /// <summary>
    /// Shows the rows for the selected tab, then interleaves agent notifications by recency
    /// into one list. Keeps
    /// the same row selected across rebuilds when it's still present; falls back to the first
    /// row when it isn't, or none selected on empty.
    /// </summary>
    private void ApplyFilter()
    {
        if (SelectedPane == InboxPane.Archive)
        {
            ApplyArchiveFilter();
            return;
        }
        if (SelectedPane == InboxPane.Snoozed)
        {
            ApplySnoozedFilter();
            return;
        }

        var showTasks = SelectedTab is InboxTab.All or InboxTab.Tasks;
        var flatRows = SelectedTab switch
        {
            InboxTab.Ai => _agentRows,
            InboxTab.Pr => _prRows,
            InboxTab.Tasks => Enumerable.Empty<InboxRowViewModel>(),
            _ => _prRows.Concat(_agentRows),
        };

        var blocks = new List<InboxRowBlock>();
        if (showTasks)
            blocks.AddRange(BuildTaskBlocks(_taskRows));
        foreach (var row in flatRows)
            blocks.Add(new InboxRowBlock(row.IsPinned, row.EventAt, row.DiscoveredAt, new[] { row }));
        var prevKey = SelectedRow?.StableKey;
        VisibleEvents.Clear();
        InboxRowViewModel? firstPinned = null;
        InboxRowViewModel? firstUnpinned = null;
        // Pinned blocks first, then newest EventAt, then newest DiscoveredAt.
        foreach (var block in blocks
            .OrderByDescending(b => b.IsPinned)
            .ThenByDescending(b => b.SortedAt)
            .ThenByDescending(b => b.DiscoveredAt))
        {
            foreach (var row in block.Rows)
            {
                // Both flags are reset on every row first, because rows are reused across rebuilds
                // and would otherwise keep stale header and divider flags.
                row.ShowsPinnedHeader = false;
                row.ShowsPinnedDivider = false;
                if (block.IsPinned)
                    firstPinned ??= row;
                else if (firstPinned is not null && firstUnpinned is null)
                    firstUnpinned = row;
                VisibleEvents.Add(row);
            }
        }
        if (firstPinned is not null) firstPinned.ShowsPinnedHeader = true;
        if (firstUnpinned is not null) firstUnpinned.ShowsPinnedDivider = true;

        // An empty or null key matches nothing, so the selection falls back to the first row.
        var prev = !string.IsNullOrEmpty(prevKey)
            ? VisibleEvents.FirstOrDefault(r => r.StableKey == prevKey)
            : null;
        // The previous selection is kept by StableKey. When that row is gone, the first row is
        // selected, or none on an empty list.
        SelectedRow = prev ?? VisibleEvents.FirstOrDefault();
        // Pending focus is tried after the fallback selection, so a deep link overrides the
        // default first row.
        TrySelectPendingFocus();
        RaiseCounts();
    }

    /// <summary>
    /// A deep link to one item (product-spec/links.md § Inside Zensavex). Selects it now when it
    /// is already in the list, otherwise records it so the next load that brings it in selects
    /// it — the request expires after <see cref="FocusPendingWindow"/>.
    /// </summary>
    public void FocusEntity(Guid entityId)
    {
        if (entityId == Guid.Empty) return;
        // The focus is recorded before the pane switch, because that switch rebuilds the list and
        // tries the focus right away.
        _pendingFocus = (entityId, DateTime.UtcNow + FocusPendingWindow);
        SelectedPane = InboxPane.Inbox;
        if (TrySelectPendingFocus()) return;
        // Not in the list yet — a reload may bring the item in.
        _ = ReloadAllAsync();
    }

    /// <summary>
    /// Claims a matching pending focus against the rows now in the list. Returns false while
    /// nothing matches yet, keeping the request; an expired request is dropped.
    /// </summary>
    private bool TrySelectPendingFocus()
    {
        if (_pendingFocus is not { } pending) return false;
        // An expired request is dropped here too, so a stale deep link never grabs the selection
        // later.
        if (DateTime.UtcNow > pending.Expiry)
        {
            _pendingFocus = null;
            return false;
        }
        // Archived rows never take a pending focus here. TrySelectPendingFocusElsewhere passes
        // that off to the Archive pane.
        var hit = VisibleEvents.FirstOrDefault(r => r.EntityId == pending.EntityId && !r.IsArchived);
        if (hit is null) return false;
        SelectedRow = hit;
        _pendingFocus = null;
        return true;
    }

    /// <summary>
    /// Hands a pending focus to another pane once the rows have landed: an item that is not in
    /// the Inbox but is snoozed switches to Snoozed, an archived PR to Archive. Only runs on the
    /// Inbox pane, and only when the item is not among the Inbox's own rows.
    /// </summary>
    private void TrySelectPendingFocusElsewhere()
    {
        if (_pendingFocus is not { } pending || DateTime.UtcNow > pending.Expiry || SelectedPane != InboxPane.Inbox)
            return;
        // An item among the Inbox rows is left to TrySelectPendingFocus, even when it is hidden by
        // the current tab.
        if (_prRows.Any(r => r.EntityId == pending.EntityId)
            || _taskRows.Any(r => r.EntityId == pending.EntityId)) return;
        var snoozed = _snoozedPrRows.Concat(_snoozedTaskRows).FirstOrDefault(r => r.EntityId == pending.EntityId);
        var (hit, pane) = snoozed is not null
            ? (snoozed, InboxPane.Snoozed)
            : ((InboxRowViewModel?)_archivedPrRows.FirstOrDefault(r => r.EntityId == pending.EntityId), InboxPane.Archive);
        if (hit is null) return;
        _pendingFocus = null;
        SelectedPane = pane;
        // Setting SelectedPane rebuilt VisibleEvents, so the row is looked up again in the new
        // list.
        SelectedRow = VisibleEvents.FirstOrDefault(r => r.EntityId == hit.EntityId) ?? SelectedRow;
    }

    /// <summary>
    /// Shows the archived tasks, PRs and agent notifications, newest first
    /// (inbox-panel.md §14).
    /// </summary>
    private void ApplyArchiveFilter()
    {
        var prevKey = SelectedRow?.StableKey;
        VisibleEvents.Clear();
        foreach (var row in _archivedTaskRows.Concat(_archivedPrRows).Concat(_archivedAgentRows)
            .OrderByDescending(r => r.EventAt)
            .ThenByDescending(r => r.DiscoveredAt))
        {
            VisibleEvents.Add(row);
        }
        var prev = !string.IsNullOrEmpty(prevKey)
            ? VisibleEvents.FirstOrDefault(r => r.StableKey == prevKey)
            : null;
        SelectedRow = prev ?? VisibleEvents.FirstOrDefault();
        RaiseCounts();
    }

    private void ApplySnoozedFilter()
    {
        var prevKey = SelectedRow?.StableKey;
        VisibleEvents.Clear();
        foreach (var row in _snoozedTaskRows.Concat(_snoozedPrRows)
            .OrderBy(r => r.SnoozedUntil ?? DateTime.MaxValue)
            .ThenByDescending(r => r.EventAt))
        {
            VisibleEvents.Add(row);
        }

        var prev = !string.IsNullOrEmpty(prevKey)
            ? VisibleEvents.FirstOrDefault(r => r.StableKey == prevKey)
            : null;
        SelectedRow = prev ?? VisibleEvents.FirstOrDefault();
        RaiseCounts();
    }

    private void RaiseCounts()
    {
        OnPropertyChanged(nameof(AllCount));
        OnPropertyChanged(nameof(AiCount));
        OnPropertyChanged(nameof(PrCount));
        OnPropertyChanged(nameof(TasksCount));
        OnPropertyChanged(nameof(UnreadCount));
        OnPropertyChanged(nameof(PinnedCount));
        OnPropertyChanged(nameof(ArchivedCount));
        OnPropertyChanged(nameof(SnoozedCount));
        OnPropertyChanged(nameof(Subtitle));
        OnPropertyChanged(nameof(HasNoEvents));
    }

    private readonly record struct InboxRowBlock(
        bool IsPinned,
        DateTime SortedAt,
        DateTime DiscoveredAt,
        IReadOnlyList<InboxRowViewModel> Rows);

    /// <summary>
    /// Resolves the parent→child structure of the task rows from their relations
    /// (product-spec/inbox-panel.md §4).
    /// A link to a task already in the list nests it beneath that task; one to a task
    /// the viewer can't see is simply ignored, so the row stays top-level.
    /// </summary>
    private List<InboxRowBlock> BuildTaskBlocks(IReadOnlyList<InboxRowViewModel> tasks)
    {
        var byId = new Dictionary<Guid, InboxRowViewModel>();
        foreach (var task in tasks)
        {
            if (task.EntityId != Guid.Empty) byId[task.EntityId] = task;
        }

        var parentOf = new Dictionary<Guid, Guid>();
        foreach (var task in tasks)
        {
            // A task with no parent, a parent of itself, or a parent not in this list stays
            // top-level.
            if (task.EntityId == Guid.Empty || task.ParentEntityId == Guid.Empty
                || task.ParentEntityId == task.EntityId || !byId.ContainsKey(task.ParentEntityId)) continue;
            parentOf[task.EntityId] = task.ParentEntityId;
        }
        // A relation graph can hold a cycle (fuzz-test findings) — without this guard
        // the chain walk below would never end.
        foreach (var task in tasks)
        {
            // Walks each task's parent chain. The first repeated id cuts the last link, so a cycle
            // such as A→B→A leaves a root and later walks end.
            var seen = new HashSet<Guid> { task.EntityId };
            var current = task.EntityId;
            while (parentOf.TryGetValue(current, out var parent))
            {
                if (!seen.Add(parent))
                {
                    parentOf.Remove(current);
                    break;
                }
                current = parent;
            }
        }

        var childrenOf = new Dictionary<Guid, List<InboxRowViewModel>>();
        foreach (var task in tasks)
        {
            if (!parentOf.TryGetValue(task.EntityId, out var parent)) continue;
            if (!childrenOf.TryGetValue(parent, out var siblings))
                siblings = childrenOf[parent] = new List<InboxRowViewModel>();
            siblings.Add(task);
        }

        // A parent sorts by its freshest descendant and counts as pinned if any of them is.
        // Children are sorted by the same ordering as top-level rows.
        (bool IsPinned, DateTime EventAt, DateTime DiscoveredAt) Rollup(InboxRowViewModel row)
        {
            var pinned = row.IsPinned;
            var eventAt = row.EventAt;
            var discoveredAt = row.DiscoveredAt;
            if (childrenOf.TryGetValue(row.EntityId, out var kids))
                foreach (var k in kids)
                {
                    var sub = Rollup(k);
                    pinned |= sub.IsPinned;
                    // The freshest descendant wins on EventAt, and DiscoveredAt breaks a tie. For
                    // example, a parent at 09:00 with a child at 11:00 sorts at 11:00.
                    if (sub.EventAt > eventAt || (sub.EventAt == eventAt && sub.DiscoveredAt > discoveredAt))
                    {
                        eventAt = sub.EventAt;
                        discoveredAt = sub.DiscoveredAt;
                    }
                }
            return (pinned, eventAt, discoveredAt);
        }

        void Flatten(InboxRowViewModel row, int depth, List<InboxRowViewModel> into)
        {
            var kids = childrenOf.TryGetValue(row.EntityId, out var children) ? children : null;
            var count = kids?.Count ?? 0;
            // A root always shows its children. Deeper levels show them only when the user
            // expanded that row this session.
            var expanded = count > 0 && (depth == 0 || _expandedTaskIds.Contains(row.EntityId));
            row.Depth = depth;
            row.ChildCount = count;
            row.IsExpanded = expanded;
            into.Add(row);
            if (!expanded) return;
            foreach (var child in kids!
                .Select(c => (Row: c, Rollup: Rollup(c)))
                .OrderByDescending(x => x.Rollup.IsPinned)
                .ThenByDescending(x => x.Rollup.EventAt)
                .ThenByDescending(x => x.Rollup.DiscoveredAt)
                .Select(x => x.Row))
                Flatten(child, depth + 1, into);
        }

        var result = new List<InboxRowBlock>();
        // Every root becomes one block, so a task tree moves through the list as one unit and
        // children never interleave with PRs or agents.
        foreach (var root in tasks.Where(t => !parentOf.ContainsKey(t.EntityId)))
        {
            var into = new List<InboxRowViewModel>();
            Flatten(root, 0, into);
            var rollup = Rollup(root);
            result.Add(new InboxRowBlock(rollup.IsPinned, rollup.EventAt, rollup.DiscoveredAt, into));
        }
        return result;
    }

    /// <summary>Expand/collapse a parent's children (session-only state).</summary>
    [RelayCommand]
    private void ToggleExpand(InboxRowViewModel? row)
    {
        if (row is null || !row.CanExpand) return;
        // Remove returning false means the row was collapsed, so it expands.
        if (!_expandedTaskIds.Remove(row.EntityId))
            _expandedTaskIds.Add(row.EntityId);
        ApplyFilter();
    }

    [RelayCommand]
    private void ExpandSelected()
    {
        var row = SelectedRow;
        if (row is null || !row.CanExpand || row.IsExpanded) return;
        ToggleExpand(row);
    }

    [RelayCommand]
    private void CollapseSelected()
    {
        var row = SelectedRow;
        if (row is null || !row.CanExpand || !row.IsExpanded) return;
        ToggleExpand(row);
    }

    /// <summary>
    /// Maps a folder-mode archived notification's path to the live session path to activate,
    /// or null when the path belongs to no folder session.
    /// </summary>
    internal Func<string, string?>? FolderSessionPathResolver { get; set; }

    /// <summary>
    /// Applies one agent transition to the panel.
    /// <paramref name="sessionId"/> keys the row — stable across transitions, while
    /// the activate path changes on every one — so a Waiting/Failed row updates in place as
    /// the session moves, and a new session lands at the top.
    /// </summary>
    public void ApplyAgentEvent(
        AgentEventKind kind,
        string? sessionId,
        string? cwd,
        string? message,
        string? context,
        string? activatePath,
        string agentName = "Claude Code",
        bool announceDone = false,
        string? repositoryName = null,
        string? workspaceName = null,
        string? sourceIssueUrl = null,
        string? sourceIssueTitle = null,
        string? harnessKind = null,
        bool failed = false)
    {
        // The session id is the preferred key, with the cwd as fallback. With neither there is no
        // stable row, so the event is ignored.
        var key = !string.IsNullOrWhiteSpace(sessionId) ? sessionId : cwd;
        if (string.IsNullOrWhiteSpace(key)) return;

        // Older clients and non-attention messages may omit the agent name; fall back
        // to a generic one rather than guessing it.
        agentName = string.IsNullOrWhiteSpace(agentName)
            ? "Agent"
            : agentName.Trim();

        _agentSessions.TryGetValue(key, out var before);
        switch (kind)
        {
            case AgentEventKind.Waiting:
                // The waiting time holds across repeated Waiting events. It resets only when the
                // session enters Waiting from another state.
                var stateSince = before is { State: AgentRowState.Waiting }
                    ? before.StateSince
                    : DateTime.UtcNow;
                _agentSessions[key] = new AgentInboxSession(
                    key, AgentRowState.Waiting, message, context, activatePath, agentName, stateSince,
                    before?.AnnounceSeq ?? 0, repositoryName, workspaceName,
                    sourceIssueUrl, sourceIssueTitle, harnessKind, before?.ReadAt);
                break;
            case AgentEventKind.Idle:
                var seq = before?.AnnounceSeq ?? 0;
                // A failure rings again only when it moves an existing session into Failed. A
                // first event is already new, and a repeat failure doesn't re-announce.
                var bump = announceDone || (failed && before is not null && before.State != AgentRowState.Failed);
                _agentSessions[key] = new AgentInboxSession(
                    key, failed ? AgentRowState.Failed : AgentRowState.Done, message, context, activatePath, agentName,
                    DateTime.UtcNow, bump ? seq + 1 : seq,
                    repositoryName, workspaceName, sourceIssueUrl, sourceIssueTitle, harnessKind, before?.ReadAt);
                break;
            default:
                // Feature-model.md — "Working is internal": `Working` is never the stored state.
                if (!_agentSessions.Remove(key)) return;
                break;
        }
        RebuildAgentRows();
    }

    /// <summary>
    /// Re-materializes the agent rows from the known sessions and resorts the whole list, then
    /// rings the inbox sound for any session that is new to the list (ui-spec.md §sounds).
    /// </summary>
    private void RebuildAgentRows()
    {
        _agentRows.Clear();
        foreach (var session in _agentSessions.Values) _agentRows.Add(InboxRowFactory.FromAgent(session));
        ApplyFilter();
        AnnounceNewAgentItemsIfAny();
    }

    /// <summary>
    /// Plays the inbox sound when a session's announce key was not present on the last
    /// rebuild — a new session, or one whose announce sequence was bumped. A session still
    /// in the same state on a later rebuild doesn't re-announce. Only the current keys are
    /// kept, so the set never grows past the live sessions.
    /// </summary>
    private void AnnounceNewAgentItemsIfAny()
    {
        var hasNew = false;
        var currentKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var session in _agentSessions.Values)
        {
            // A session with an empty key is never announced and never remembered.
            if (string.IsNullOrEmpty(session.Key)) continue;
            // Sessions with the same bumped sequence stay silent on later rebuilds.
            var key = AnnounceKey(session);
            currentKeys.Add(key);
            if (!_knownAgentKeys.Contains(key)) hasNew = true;
        }
        // The known set is replaced with the current keys, so a session that left and came back
        // rings again.
        _knownAgentKeys.Clear();
        foreach (var key in currentKeys) _knownAgentKeys.Add(key);
        if (hasNew)
        {
            _ = PlayInboxSoundAsync();
        }
    }

    /// <summary>
    /// The key a session is announced under: a bumped <c>AnnounceSeq</c> makes it a new key,
    /// so the same session rings again (product-spec/inbox-panel.md §11).
    /// </summary>
    private static string AnnounceKey(AgentInboxSession session)
        => session.AnnounceSeq == 0 ? session.Key : $"{session.Key}#{session.AnnounceSeq}";

    /// <summary>
    /// Plays the "needs your attention" inbox sound, gated by the <c>notifications.inboxSoundOn</c>
    /// pref (product-spec/settings.md). Best-effort — a missing scope or player never breaks
    /// the Inbox refresh.
    /// </summary>
    private async Task PlayInboxSoundAsync()
    {
        if (_scopeFactory is null || _soundPlayer is null) return;
        try
        {
            bool enabled;
            using (var scope = _scopeFactory.CreateScope())
            {
                var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
                enabled = await settings.GetBoolAsync("notifications.inboxSoundOn", defaultValue: true);
            }
            if (enabled)
            {
                _soundPlayer.PlayNotification();
            }
        }
        catch
        {
            // Sound is best-effort — UI preferences shouldn't break the app.
        }
    }

    /// <summary>
    /// Raised when the user activates an agent row's primary action (product-spec/inbox-panel.md §11),
    /// with the path of the workspace to switch to. The shell performs the switch.
    /// </summary>
    public event EventHandler<string>? AgentSessionActivateRequested;

    /// <summary>Activates the agent row's primary action.</summary>
    [RelayCommand]
    private void ActivateAgentSession(string? activatePath)
    {
        if (string.IsNullOrWhiteSpace(activatePath)) return;
        AgentSessionActivateRequested?.Invoke(this, activatePath);
    }

    /// <summary>
    /// Removes every in-memory agent session attributed to <paramref name="worktreePath"/> —
    /// the inverse of <see cref="ApplyAgentEvent"/>. Keyed sessions can persist in
    /// <c>_agentSessions</c> after the owning terminal closes; with no workspace on screen to
    /// observe them closing, they'd resurface as phantom rows. Paths are compared the same
    /// way terminal resolution compares them, so trailing-slash drift doesn't leave rows behind.
    /// </summary>
    public void ClearAgentSessionsForWorktree(string worktreePath)
    {
        if (string.IsNullOrWhiteSpace(worktreePath)) return;
        var target = WorkspacePathMatcher.Normalize(worktreePath);
        var stale = _agentSessions
            .Where(kv => WorkspacePathMatcher.Normalize(kv.Value.ActivatePath).Equals(target, WorkspacePathMatcher.PathComparison))
            .Select(kv => kv.Key)
            .ToList();
        // Compares normalized paths, so "a/" and "a" match.
        if (stale.Count == 0) return;
        foreach (var key in stale) _agentSessions.Remove(key);
        RebuildAgentRows();
    }

    /// <summary>
    /// Opens the external item's origin URL in the default browser — inbox-panel.md §6.
    /// Best-effort: a failed open never breaks the Inbox.
    /// </summary>
    [RelayCommand]
    private async Task OpenIssue(string? url)
    {
        if (_scopeFactory is null || string.IsNullOrWhiteSpace(url)) return;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IFilesystemOpener>().OpenUrlAsync(url);
        }
        catch
        {
            // The browser didn't open; the row stays put and the user can retry.
        }
    }

    /// <summary>
    /// Opens the body's source reference (product-spec/inbox-panel.md §5): the doc it
    /// mentions when there is one, otherwise the item itself.
    /// </summary>
    [RelayCommand]
    private async Task OpenRef()
    {
        var row = SelectedRow;
        if (row is null) return;
        // The doc the body mentions wins over the item's own URL.
        await OpenIssue(row.Detail.RefUrl ?? row.Url);
    }

    /// <summary>
    /// Opens the image at <paramref name="absolutePath"/> in the OS default viewer
    /// (product-spec/inbox-panel.md §5).
    /// </summary>
    [RelayCommand]
    private async Task OpenImage(string? absolutePath)
    {
        if (_scopeFactory is null || string.IsNullOrWhiteSpace(absolutePath)) return;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IFilesystemOpener>().OpenFileAsync(absolutePath);
        }
        catch
        {
            // The viewer never opened; the image stays visible for this selection.
        }
    }

    /// <summary>
    /// Clears the unread marker for a row the user has just seen: the in-memory
    /// flag plus an override entry, so the next load's read state agrees instead
    /// of resurrecting it. Only mutates the flag — the list position holds for the
    /// session (product-spec/inbox-panel.md §12). Agent rows stamp <c>ReadAt</c> on their
    /// in-memory session; task and PR rows are acknowledged in the store.
    /// </summary>
    private void MarkRead(InboxRowViewModel? row)
    {
        // Archived and placeholder rows never take a read stamp.
        if (row is null || !row.IsUnread || row.IsArchived || row.IsPlaceholder) return;
        row.IsUnread = false;
        // Recorded before the store ack so a reload during the ack still shows the row as read.
        _readOverrides[row.StableKey] = DateTime.UtcNow;
        RaiseCounts();

        if (row.IsAgentRow)
        {
            // The stamp only goes on when the session still holds this row's event, so a newer
            // event keeps its unread state.
            if (_agentSessions.TryGetValue(row.AgentKey, out var session) && session.EventId == row.EntityId)
            {
                _agentSessions[row.AgentKey] =
                    session with { ReadAt = DateTime.UtcNow };
            }
            return;
        }

        if (row.EntityId == Guid.Empty || _scopeFactory is null) return;
        _ = MarkReadInStoreAsync(KindFor(row.Category), row.EntityId);
    }

    private async Task MarkReadInStoreAsync(InboxItemKind kind, Guid id)
    {
        try
        {
            using var scope = _scopeFactory!.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IInboxLifecycleService>().MarkReadAsync(kind, id);
        }
        catch
        {
            // A failed ack resurfaces as unread on the next load — the row goes
            // visibly unread again, which reads as "not acknowledged" rather than
            // data loss (same tolerance as the other lifecycle stamps).
        }
    }

    // Tests inject the toast surface directly (LIFECYCLE.md).
    internal IToastService? Toasts { get; set; }

    /// <summary>Archives the row — product-spec/inbox-panel.md §13.</summary>
    [RelayCommand]
    private async Task Archive(InboxRowViewModel? row)
    {
        if (row is null || !row.IsDismissable || _scopeFactory is null) return;
        if (row.IsAgentRow)
        {
            // Agent dismissal deletes live state. Snapshot first, then
            // remove, so failure is an explicit non-mutation rather than
            // silently discarding the user's item.
            if (!_agentSessions.TryGetValue(row.AgentKey, out var session) || session.EventId != row.EntityId) return;
            var snapshot = new ArchivedAgentNotification
            {
                Id = session.EventId,
                SessionKey = row.AgentKey,
                EventAt = row.EventAt,
                ArchivedAt = DateTime.UtcNow,
                Title = row.Title,
                Description = row.Description,
                AgentName = row.Source,
                Context = row.Context,
                WorkspacePath = row.ActivatePath,
                Failed = row.Kind == InboxRowKind.AgentFailed,
            };
            try
            {
                using var arch = _scopeFactory.CreateScope();
                await arch.ServiceProvider.GetRequiredService<IInboxAgentArchiveService>().ArchiveAsync(snapshot);
            }
            catch
            {
                Toasts?.Show("Couldn't archive this item. Try again.");
                return;
            }
            // Invalidates a running archive load that started before this write and could drop the
            // new row.
            _archiveLoadVersion++;
            // The row is added locally so the Archive pane shows it before any reload. The id
            // check avoids a duplicate.
            if (_archivedAgentRows.All(r => r.EntityId != snapshot.Id))
            {
                _archivedAgentRows.Add(InboxRowFactory.FromArchivedAgent(snapshot));
            }
            // The session is removed only if it still holds the archived event. A newer event that
            // arrived during the write stays.
            if (_agentSessions.TryGetValue(row.AgentKey, out var current) && current.EventId == snapshot.Id)
            {
                _agentSessions.Remove(row.AgentKey);
                RebuildAgentRows();
            }
            else
            {
                ApplyFilter();
            }
            OfferUndo("Archived", () =>
            {
                // Undo is skipped when the session key is already in use again, so it never
                // overwrites a newer live event.
                if (_agentSessions.ContainsKey(session.Key)) return Task.CompletedTask;
                _agentSessions[session.Key] = session;
                // The restored key is added as known first, so the rebuild doesn't ring the sound
                // for an item that came back.
                _knownAgentKeys.Add(AnnounceKey(session));
                RebuildAgentRows();
                return Task.CompletedTask;
            });
            return;
        }

        var kind = KindFor(row.Category);
        var id = row.EntityId;

        // Assigned subtasks go with a parent only when the user says so
        // (inbox-panel.md §13) — never a quiet cascade. The ask runs only
        // where some other assigned subtask would leave the inbox too;
        // everything else archives alone with no dialog.
        if (row.Category == InboxCategory.Task)
        {
            var subtasks = TaskDescendantIds(id);
            // The dialog only appears when another visible assigned subtask would leave too.
            // Otherwise the task archives alone.
            if (subtasks is { Count: > 0 })
            {
                var choice = await AskArchiveTaskTreeAsync(row.Title, subtasks.Count);
                if (!choice.Confirmed) return;
                if (choice.IncludeSubtasks)
                {
                    var archived = 0;
                    if (!await StampAsync(async svc => archived = await svc.DismissIssueTreeAsync(id, subtasks)))
                    {
                        Toasts?.Show("Couldn't archive this item. Try again.");
                        return;
                    }
                    // Undo restores the whole tree, not just the parent.
                    OfferUndo(archived == 0 ? "Archived" : "Archived with " + CountOf(archived, "subtask"),
                        () => StampAsync(svc => svc.RestoreIssueTreeAsync(id)));
                    return;
                }
            }
        }

        if (!await StampAsync(svc => svc.DismissAsync(kind, id)))
        {
            Toasts?.Show("Couldn't archive this item. Try again.");
            return;
        }
        OfferUndo("Archived", () => StampAsync(svc => svc.RestoreAsync(kind, id)));
    }

    /// <summary>
    /// Every child-of link beneath <paramref name="rootId"/> that names a task the
    /// viewer can see — the in-memory tree of open assigned tasks. Cycle-safe for the
    /// same reason the row builder is (fuzz-test findings: a relation graph can hold one).
    /// </summary>
    private List<Guid> TaskDescendantIds(Guid rootId)
    {
        var childrenOf = new Dictionary<Guid, List<InboxRowViewModel>>();
        foreach (var task in _taskRows)
        {
            // Placeholder rows are never counted as subtasks, so they are never archived with a
            // parent.
            if (task.EntityId == Guid.Empty || task.ParentEntityId == Guid.Empty || task.IsPlaceholder) continue;
            if (!childrenOf.TryGetValue(task.ParentEntityId, out var kids))
                kids = childrenOf[task.ParentEntityId] = new List<InboxRowViewModel>();
            kids.Add(task);
        }

        var found = new List<Guid>();
        var visited = new HashSet<Guid> { rootId };
        var queue = new Queue<Guid>();
        queue.Enqueue(rootId);
        while (queue.Count > 0)
        {
            if (!childrenOf.TryGetValue(queue.Dequeue(), out var kids)) continue;
            foreach (var kid in kids)
            {
                // visited holds the root from the start, so a cycle can't requeue it or report it
                // as its own descendant.
                if (!visited.Add(kid.EntityId)) continue;
                found.Add(kid.EntityId);
                queue.Enqueue(kid.EntityId);
            }
        }
        return found;
    }

    private async Task<ArchiveTreeChoice> AskArchiveTaskTreeAsync(string title, int subtaskCount)
    {
        // Throwaway child scope, per the modal-scope rule. No configured dialog
        // surface (tests, some design-time contexts) means the parent alone.
        using var scope = _scopeFactory!.CreateScope();
        var dialogs = scope.ServiceProvider.GetService<Services.IDialogService>();
        // Without a dialog owner the answer is "confirmed, parent only", so the archive goes ahead
        // with no prompt.
        if (dialogs is null || !dialogs.HasOwner)
            return new ArchiveTreeChoice(true, false);
        var confirm = scope.ServiceProvider.GetService<Services.IConfirmDialogService>();
        return confirm is null
            ? new ArchiveTreeChoice(true, false)
            : await confirm.ConfirmArchiveTaskTreeAsync(title, subtaskCount);
    }

    private static string CountOf(int n, string noun) => n == 1 ? $"1 {noun}" : $"{n} {noun}s";

    /// <summary>
    /// Archives the selected row — or, on the Archive pane, restores it.
    /// </summary>
    [RelayCommand]
    private async Task ArchiveSelected()
    {
        if (SelectedPane == InboxPane.Archive)
            await Restore(SelectedRow);
        else
            await Archive(SelectedRow);
    }

    /// <summary>
    /// Snoozes the selected row until the chosen preset — product-spec/inbox-panel.md §14
    /// (store semantics: inbox-panel.md §13).
    /// </summary>
    [RelayCommand]
    private async Task SnoozeSelected(string? preset)
    {
        var row = SelectedRow;
        if (row is null || !row.IsTriageable) return;
        await SnoozeAsync(row, SnoozeUntil(preset));
    }

    /// <summary>Snoozes one row until tomorrow — product-spec/inbox-panel.md §14.</summary>
    [RelayCommand]
    private async Task SnoozeRow(InboxRowViewModel? row)
    {
        if (row is null || !row.IsTriageable) return;
        await SnoozeAsync(row, SnoozeUntil("tomorrow"));
    }

    private async Task SnoozeAsync(InboxRowViewModel row, DateTime untilUtc)
    {
        var kind = KindFor(row.Category);
        var id = row.EntityId;
        var previous = row.IsSnoozed ? row.SnoozedUntil : null;
        // The prior snooze time is read before the write, so undo restores it instead of
        // unsnoozing.
        if (!await StampAsync(svc => svc.SnoozeAsync(kind, id, untilUtc))) return;
        OfferUndo(
            $"Snoozed until {InboxFormat.UntilLong(untilUtc)}",
            previous is { } before
                ? () => StampAsync(svc => svc.SnoozeAsync(kind, id, before))
                : () => StampAsync(svc => svc.UnsnoozeAsync(kind, id)));
    }

    /// <summary>
    /// Returns a snoozed row to the Inbox — product-spec/inbox-panel.md §14; undo snoozes it
    /// again until the same time.
    /// </summary>
    [RelayCommand]
    private async Task Unsnooze(InboxRowViewModel? row)
    {
        row ??= SelectedRow;
        if (row is null || !row.IsSnoozed || !row.IsTriageable) return;
        var kind = KindFor(row.Category);
        var id = row.EntityId;
        var until = row.SnoozedUntil;
        if (!await StampAsync(svc => svc.UnsnoozeAsync(kind, id)))
        {
            Toasts?.Show("Couldn't unsnooze this item. Try again.");
            return;
        }
        // Undo is offered only when the snooze time is known. Otherwise a plain toast shows.
        if (until is { } snoozedUntil)
            OfferUndo("Back in Inbox", () => StampAsync(svc => svc.SnoozeAsync(kind, id, snoozedUntil)));
        else
            Toasts?.Show("Back in Inbox");
    }

    /// <summary>Restore un-dismisses a dismissed row — inbox-panel.md §13.</summary>
    [RelayCommand]
    private async Task Restore(InboxRowViewModel? row)
    {
        row ??= SelectedRow;
        if (row is null || !row.IsRestorable) return;
        var id = row.EntityId;
        if (row.Category == InboxCategory.Task)
        {
            // A task restores together with the subtasks that were archived with it.
            var subtasks = 0;
            await StampAsync(async svc => subtasks = await svc.RestoreIssueTreeAsync(id));
            Toasts?.Show(subtasks == 0 ? "Restored to inbox" : $"Restored with {CountOf(subtasks, "subtask")}");
        }
        else
        {
            await StampAsync(svc => svc.RestoreAsync(KindFor(row.Category), id));
            Toasts?.Show("Restored to inbox");
        }
    }

    /// <summary>Pins or unpins an open row — inbox-panel.md §13.</summary>
    [RelayCommand]
    private async Task TogglePin(InboxRowViewModel? row)
    {
        row ??= SelectedRow;
        // A snoozed row can't be pinned. The pin state is read before the reload so the toast
        // matches the change.
        if (row is null || !row.IsTriageable || row.IsSnoozed) return;
        var wasPinned = row.IsPinned;
        await StampAsync(svc => svc.TogglePinAsync(KindFor(row.Category), row.EntityId));
        Toasts?.Show(wasPinned ? "Unpinned" : "Pinned to top");
    }

    /// <summary>Reverts the last triage action that offered an undo.</summary>
    [RelayCommand]
    private async Task Undo()
    {
        if (_lastUndo is not { } pending) return;
        // Cleared before the revert runs, so undo can't fire twice.
        _lastUndo = null;
        await pending.Revert();
    }

    private void OfferUndo(string label, Func<Task> revert)
    {
        _lastUndo = (label, revert);
        OnPropertyChanged("CanUndo");
        Toasts?.Show(label, "Undo", () => Undo());
    }

    /// <summary>
    /// Runs a lifecycle call over a scope of its own, discarding what it returns,
    /// then reloads every pane: snooze, archive and pin all touch more than
    /// the active tab. False on any failure: a reload after a failed write would
    /// read back the old stamp and look like the action succeeded.
    /// </summary>
    private async Task<bool> StampAsync(Func<IInboxLifecycleService, Task> action)
    {
        if (_scopeFactory is null) return false;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            await action(scope.ServiceProvider.GetRequiredService<IInboxLifecycleService>());
        }
        catch
        {
            return false;
        }
        // Both versions are bumped so any load already in flight throws its result away. Only the
        // reload below repaints.
        _archiveLoadVersion++;
        _snoozedLoadVersion++;
        await ReloadAllAsync();
        return true;
    }

    /// <summary>
    /// The store kind for a row: tasks are tasks, everything else is a PR (inbox-panel.md §13).
    /// </summary>
    private static InboxItemKind KindFor(InboxCategory category)
        => category == InboxCategory.Task ? InboxItemKind.Task : InboxItemKind.PullRequest;

    /// <summary>
    /// Snooze presets resolve in local time and store UTC (inbox-panel.md §13). The
    /// branch has to mirror <c>InboxFormat.UntilLong</c>'s exactly: evening when that
    /// is still ahead, an hour otherwise — so the undo of a preset is never an
    /// order that had already expired when it was given.
    /// </summary>
    private static DateTime SnoozeUntil(string? preset)
    {
        var now = DateTime.Now;
        var local = preset switch
        {
            "evening" => now.Date.AddHours(18) > now ? now.Date.AddHours(18) : now.AddHours(1),
            "tomorrow" => now.Date.AddDays(1).AddHours(9),
            "week" => now.Date.AddDays(7).AddHours(9),
            _ => now.AddHours(1),
        };
        // Worked out in local time and stored as UTC.
        return local.ToUniversalTime();
    }

    /// <summary>
    /// Raised when the user starts a workspace from a task or PR row with a resolved
    /// repository. Default behavior pre-fills the new-terminal popover with this repository;
    /// a test can observe the request without constructing the shell's popover stack.
    /// </summary>
    public event EventHandler<StartWorkspaceRequest>? StartWorkspaceRequested;

    /// <summary>
    /// Works out what the start-workspace and primary actions do against <paramref name="row"/>
    /// (inbox-panel.md §5). A task resolves its repository; a merge/reopen PR looks up its
    /// linked local PR; any other open PR resolves its launch target. A result that arrives
    /// after the selection moved on is dropped.
    /// </summary>
    private async Task UpdateStartWorkspaceStateAsync(InboxRowViewModel? row)
    {
        // Cleared before any await, so a command run mid-lookup can't use the last row's
        // repository or path.
        _startWorkspaceRepoId = null;
        _startWorkspaceExistingPath = null;
        _linkedPullRequestId = null;
        CanStartWorkspace = false;
        StartWorkspaceLabel = StartLabel;
        StartWorkspaceTooltip = string.Empty;

        IsTaskSelected = row is { Category: InboxCategory.Task, IsPlaceholder: false, Kind: not InboxRowKind.TaskClosed };
        var isOpenPr = row is { PrKind: not null, IsPlaceholder: false };
        IsStartWorkspaceVisible = IsTaskSelected || isOpenPr;

        // Only open, non-placeholder PRs have a primary that needs a lookup. Tasks and other rows
        // take the primary from their detail straight away.
        var primary = isOpenPr ? row!.Detail.Primary : (InboxPrimaryAction?)null;
        var resolveModel = IsTaskSelected
            || primary is InboxPrimaryAction.StartWorkspace or InboxPrimaryAction.MergePr or InboxPrimaryAction.ReopenPr;
        if (!resolveModel || _scopeFactory is null || row!.EntityId == Guid.Empty)
        {
            // The label has to follow the row as surely as the enablement does.
            ApplyPrimaryState(row);
            return;
        }

        // The button stays disabled until the lookup below resolves.
        PrimaryLabel = row.Detail.PrimaryLabel;
        CanRunPrimary = false;
        PrimaryTooltip = string.Empty;

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var inbox = scope.ServiceProvider.GetRequiredService<IInboxWorkspaceService>();

            if (IsTaskSelected)
            {
                Guid? repoId = await inbox.ResolveRepositoryAsync(row.EntityId);
                // The selection was compared after the await. A result for a row no longer
                // selected is dropped, so it can't enable the button for another row.
                if (SelectedRow != row) return; // The user moved on while we resolved.

                _startWorkspaceRepoId = repoId;
                CanStartWorkspace = true;
                StartWorkspaceTooltip = repoId is not null
                    ? "Create a workspace for this task"
                    : "Choose a repository and start a workspace";
            }
            else if (primary is InboxPrimaryAction.MergePr or InboxPrimaryAction.ReopenPr)
            {
                Guid? linkedPr = await inbox.FindLinkedPullRequestIdAsync(row.EntityId);
                // Stored before the selection check, so a late result still overwrites this field
                // even when the row changed.
                _linkedPullRequestId = linkedPr;
                if (SelectedRow != row) return;
            }
            else
            {
                var target = await inbox.ResolvePrLaunchTargetAsync(row.EntityId);
                if (SelectedRow != row) return; // The user moved on while we resolved.

                _startWorkspaceRepoId = target?.RepositoryId;
                _startWorkspaceExistingPath = target?.ExistingWorkspacePath;
                if (target is null)
                {
                    StartWorkspaceTooltip = string.Empty;
                }
                else if (_startWorkspaceExistingPath is not null)
                {
                    CanStartWorkspace = true;
                    StartWorkspaceLabel = OpenLabel;
                    StartWorkspaceTooltip = "Open the workspace on this PR's branch";
                }
                else if (target.RepositoryId is null)
                {
                    StartWorkspaceTooltip = string.IsNullOrEmpty(target.RepositoryName)
                        ? "Clone the repository to work on this PR"
                        : $"Clone {target.RepositoryName} to work on this PR";
                }
                else if (!target.CheckoutSupported)
                {
                    StartWorkspaceTooltip = "This PR can't be checked out automatically";
                }
                else
                {
                    CanStartWorkspace = true;
                    StartWorkspaceTooltip = "Create a workspace on this PR's branch";
                }
            }
        }
        catch
        {
            StartWorkspaceTooltip = IsTaskSelected
                ? "Couldn't look up this task's repository"
                : "Couldn't check whether this PR's repository is cloned";
        }

        // The button state is applied only while this row is still selected, and also after a
        // failed lookup.
        if (SelectedRow == row)
        {
            ApplyPrimaryState(row);
        }
    }

    private void ApplyPrimaryState(InboxRowViewModel? row)
    {
        if (row is null)
        {
            PrimaryLabel = string.Empty;
            CanRunPrimary = false;
            PrimaryTooltip = string.Empty;
            return;
        }

        var detail = row.Detail;
        _resolvedPrimary = detail.Primary;
        switch (detail.Primary)
        {
            case InboxPrimaryAction.StartWorkspace:
                // An existing workspace changes the caption to "Open workspace", matching what
                // StartWorkspaceForPrAsync will do.
                PrimaryLabel = _startWorkspaceExistingPath is null ? detail.PrimaryLabel : OpenLabel;
                CanRunPrimary = CanStartWorkspace;
                PrimaryTooltip = StartWorkspaceTooltip;
                break;
            case InboxPrimaryAction.MergePr:
            case InboxPrimaryAction.ReopenPr:
                // No linked local PR means the action can only open the item,
                // and the button should say so rather than promise.
                if (_linkedPullRequestId is null)
                {
                    // With no linked local PR the button opens the URL, and RunPrimary follows
                    // _resolvedPrimary rather than the row's own action.
                    _resolvedPrimary = InboxPrimaryAction.OpenUrl;
                    PrimaryLabel = "Open PR";
                    PrimaryTooltip = $"No local clone tracks this PR — opens it in {row.Source}";
                }
                else
                {
                    PrimaryLabel = detail.PrimaryLabel;
                    PrimaryTooltip = string.Empty;
                }
                CanRunPrimary = true;
                break;
            case InboxPrimaryAction.OpenWorkspace:
                PrimaryLabel = detail.PrimaryLabel;
                CanRunPrimary = !string.IsNullOrWhiteSpace(row.ActivatePath);
                PrimaryTooltip = string.Empty;
                break;
            default:
                PrimaryLabel = detail.PrimaryLabel;
                CanRunPrimary = !string.IsNullOrWhiteSpace(detail.PrimaryUrl ?? row.Url);
                PrimaryTooltip = string.Empty;
                break;
        }
    }

    /// <summary>Runs whichever action the button last showed — §11 — and nothing else.</summary>
    [RelayCommand]
    private async Task RunPrimary()
    {
        var row = SelectedRow;
        // RunPrimary runs only while the shown button is enabled. It never acts on a row whose
        // lookup is still pending.
        if (row is null || !CanRunPrimary) return;

        switch (_resolvedPrimary)
        {
            case InboxPrimaryAction.OpenWorkspace:
                await OpenEventSource(row);
                break;

            case InboxPrimaryAction.StartWorkspace:
                await StartWorkspace();
                break;

            case InboxPrimaryAction.MergePr:
                await MergePrAsync(row);
                break;

            case InboxPrimaryAction.ReopenPr:
                await ReopenPrAsync(row);
                break;

            default:
                // The provider's own view of the item.
                await OpenIssue(row.Detail.PrimaryUrl ?? row.Url);
                break;
        }
    }

    // Merging asks for confirmation first, the same as the PRs panel's Merge button.
    private async Task MergePrAsync(InboxRowViewModel row)
    {
        if (_linkedPullRequestId is not { } prId || _scopeFactory is null) return;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var dialogs = scope.ServiceProvider.GetService<Services.IConfirmDialogService>();
            // With no confirm service the merge runs without a prompt, and a declined prompt stops
            // it.
            if (dialogs is not null && !await dialogs.ConfirmMergePrAsync(row.ExternalId, PrMergeStrategy.Merge, deleteSourceBranch: false))
                return;
            await scope.ServiceProvider.GetRequiredService<IPrService>().MergePrAsync(prId, PrMergeStrategy.Merge, deleteSourceBranch: false);
        }
        catch (Exception ex)
        {
            Toasts?.Show($"Couldn't merge the PR: {ex.Message}");
            return;
        }
        // The reload only happens after a successful merge.
        Toasts?.Show($"Merged {row.RefPrefix ?? row.Title}");
        await ReloadAllAsync();
    }

    private async Task ReopenPrAsync(InboxRowViewModel row)
    {
        if (_linkedPullRequestId is not { } prId || _scopeFactory is null) return;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IPrService>().SetPrStateAsync(prId, open: true);
        }
        catch (Exception ex)
        {
            Toasts?.Show($"Couldn't reopen the PR: {ex.Message}");
            return;
        }
        Toasts?.Show($"Reopened {row.RefPrefix ?? row.Title}");
        await ReloadAllAsync();
    }

    /// <summary>
    /// Starts a workspace on a task or PR row's repository using the resolved action. A task
    /// uses its resolved repository or asks the user to pick one; an open PR routes to
    /// <see cref="StartWorkspaceForPrAsync"/>.
    /// </summary>
    [RelayCommand]
    private async Task StartWorkspace()
    {
        var row = SelectedRow;
        if (row?.PrKind is not null)
        {
            await StartWorkspaceForPrAsync(row);
            return;
        }

        if (row is null || row.Category != InboxCategory.Task || row.IsPlaceholder
            || row.EntityId == Guid.Empty || _scopeFactory is null)
        {
            return;
        }

        // Uses the resolved repository first. The picker only shows when the lookup found none,
        // and a cancel or no dialog owner ends here.
        Guid? repoId = _startWorkspaceRepoId ?? await PickRepositoryForTaskAsync(row);
        if (repoId is not { } targetRepoId) return;

        string? brief = null;
        SourceIssueRef? issueRef = null;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<IInboxWorkspaceService>();
            brief = await svc.BuildBriefAsync(row.EntityId);
            issueRef = await svc.GetIssueRefAsync(row.EntityId);
        }
        catch
        {
            // Building the brief is best-effort: a missing brief still creates the workspace.
        }

        StartWorkspaceRequested?.Invoke(this, new StartWorkspaceRequest(targetRepoId, brief, issueRef, row.EntityId));

        // Creating a workspace counts as acting on the task. Archive rather than snooze —
        // the item is already worked on, so it shouldn't resurface.
        await StampAsync(svc => svc.DismissAsync(InboxItemKind.Task, row.EntityId));
    }

    /// <summary>
    /// The workspace a PR row promises (inbox-panel.md §6): an existing workspace is opened;
    /// otherwise a workspace is requested with the PR's checkout intent, or — after a merge —
    /// on the base branch without one.
    /// </summary>
    private async Task StartWorkspaceForPrAsync(InboxRowViewModel row)
    {
        if (row.PrKind is not { } kind || row.EntityId == Guid.Empty || _scopeFactory is null) return;

        // An existing workspace is activated rather than a second one being created.
        if (_startWorkspaceExistingPath is { } existing)
        {
            ActivateAgentSession(existing);
            return;
        }
        if (_startWorkspaceRepoId is not { } targetRepoId) return;

        var postMerge = kind == InboxPrLaunchKind.PostMergeCiFailure;
        string? brief = null;
        SourceIssueRef? prRef = null;
        Application.Dto.PrCheckoutIntent? checkout = null;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<IInboxWorkspaceService>();
            if (!postMerge) checkout = await svc.BuildPrCheckoutIntentAsync(row.EntityId, targetRepoId);
            brief = await svc.BuildPrBriefAsync(row.EntityId, kind);
            prRef = await svc.GetPrRefAsync(row.EntityId);
        }
        catch
        {
            // Best-effort context, as for tasks.
        }
        // Apart from post-merge, a PR workspace needs a checkout intent. Failing to build one
        // stops the start instead of opening on the wrong branch.
        if (checkout is null && !postMerge)
        {
            Toasts?.Show("Couldn't prepare the PR checkout. Try again.");
            return;
        }

        StartWorkspaceRequested?.Invoke(
            this,
            new StartWorkspaceRequest(targetRepoId, brief, prRef, IssueId: null, PrCheckout: checkout));
    }

    /// <summary>
    /// Shows the repository picker for a task (inbox-panel.md §5, issue-clone.md §9) and returns
    /// the confirmed repository. Child scope owns the throwaway view-model (AGENTS.md, Dialog
    /// &amp; Navigation Surface, "Modal task scope"). No dialog owner means no pick.
    /// </summary>
    private async Task<Guid?> PickRepositoryForTaskAsync(InboxRowViewModel row)
    {
        if (_scopeFactory is null) return null;

        using var scope = _scopeFactory.CreateScope();
        var dialogs = scope.ServiceProvider.GetService<IDialogService>();
        if (dialogs is null || !dialogs.HasOwner) return null;

        var picker = new PickRepositoryDialogViewModel(_scopeFactory, row.Title, row.Source);
        await picker.LoadAsync();

        return await dialogs.ShowDialogAsync<bool>(picker) ? picker.Result : null;
    }

    /// <summary>Moves the selection down one row, without leaving the list.</summary>
    [RelayCommand]
    private void SelectNext() => MoveSelection(1);

    [RelayCommand]
    private void SelectPrevious() => MoveSelection(-1);

    private void MoveSelection(int delta)
    {
        if (VisibleEvents.Count == 0) return;
        var index = SelectedRow is null ? -1 : VisibleEvents.IndexOf(SelectedRow);
        // Clamped to the list, so moving up from the first row or down from the last stays put.
        // With no selection, Previous picks the first row.
        var next = Math.Clamp(index + delta, 0, VisibleEvents.Count - 1);
        SelectedRow = VisibleEvents[next];
    }

    [RelayCommand]
    private async Task OpenEventSource(InboxRowViewModel? row)
    {
        var candidate = row ?? SelectedRow;
        if (candidate is null) return;
        if (candidate.IsAgentRow)
        {
            if (candidate.IsArchived)
            {
                await OpenArchivedAgentWorkspaceAsync(candidate.ActivatePath);
            }
            else
            {
                ActivateAgentSession(candidate.ActivatePath);
            }
            return;
        }

        await OpenIssue(candidate.Url);
    }

    /// <summary>
    /// Opening an archived notification restores workspace context: a folder session path is
    /// activated as is; otherwise the live worktree whose normalized path matches is activated.
    /// </summary>
    private async Task OpenArchivedAgentWorkspaceAsync(string? path)
    {
        // The folder-session mapping is checked first. Folder sessions have no worktree to match
        // against.
        if (!string.IsNullOrWhiteSpace(path) && FolderSessionPathResolver?.Invoke(path) is { } folderPath)
        {
            // Folder-mode capture: the path was already the canonical live
            // instance — no worktree rows exist to resolve it against.
            ActivateAgentSession(folderPath);
            return;
        }
        if (_scopeFactory is not null && !string.IsNullOrWhiteSpace(path))
        {
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var repos = scope.ServiceProvider.GetRequiredService<IRepoService>();
                var target = WorkspacePathMatcher.Normalize(path);
                foreach (var repo in await repos.ListRepositoriesAsync())
                {
                    var live = (await repos.ListWorktreesAsync(repo.Id))
                        .FirstOrDefault(w => WorkspacePathMatcher.Normalize(w.Path).Equals(target, WorkspacePathMatcher.PathComparison));
                    if (live is null) continue;
                    ActivateAgentSession(live.Path);
                    return;
                }
            }
            catch
            {
                Toasts?.Show("Couldn't open the workspace. Try again.");
                return;
            }
        }

        // Reached when nothing matched, or when there is no path or scope factory.
        Toasts?.Show("Workspace is no longer available. Create a new workspace.");
    }

    /// <summary>
    /// Removes markdown image syntax and HTML <c>img</c> tags the renderer has no chrome for,
    /// keeping each markdown image's alt text as plain prose. Fenced and indented code blocks,
    /// inline code spans and backslash escapes are left alone. With
    /// <paramref name="keepLocalFiles"/>, images whose target is a local file keep their
    /// markup. Each pass peels one level of nesting; passes repeat until nothing changes,
    /// at most <see cref="MaxImageNesting"/> times.
    /// </summary>
    internal static string StripImages(string body, bool keepLocalFiles = false)
    {
        // A null or empty body comes back unchanged.
        if (string.IsNullOrEmpty(body)) return body;
        var result = body;
        // Ends when a pass changes nothing. A body nested deeper than MaxImageNesting keeps its
        // innermost image syntax after the last pass.
        for (var pass = 0; pass < MaxImageNesting; pass++)
        {
            var next = StripImagesOnce(result, keepLocalFiles);
            if (string.Equals(next, result, StringComparison.Ordinal)) break;
            result = next;
        }
        return result;
    }

    /// <summary>
    /// Whether an image target names a local file: no `//` and no URL scheme (a one-letter
    /// "scheme" is a Windows drive). Only the destination counts, not a following title.
    /// </summary>
    internal static bool IsLocalFileTarget(ReadOnlySpan<char> target)
    {
        target = target.Trim();
        // An empty target is not a local file, so it is stripped even with keepLocalFiles.
        if (target.IsEmpty) return false;
        var space = target.IndexOfAny(' ', '\t', '\n');
        // Only the destination is checked. A following title like "a.png \"x:y\"" can't make the
        // colon test say URL.
        if (space >= 0) target = target[..space].Trim();
        if (target.Length > 1 && target[0] == '<' && target[^1] == '>')
            target = target[1..^1].Trim();
        if (target.IsEmpty) return false;
        // "//" marks a URL with a host or a UNC share, so neither counts as a local file.
        if (target.Contains("//".AsSpan(), StringComparison.Ordinal)) return false;

        for (var i = 0; i < target.Length; i++)
        {
            var c = target[i];
            // A colon at index 0 or 1 means a relative path or a drive letter (for example "C:").
            // A colon later on ends a URL scheme such as "https:".
            if (c == ':') return i <= 1;
            var schemeChar = i == 0
                ? char.IsAsciiLetter(c)
                : char.IsAsciiLetterOrDigit(c) || c is '+' or '-' or '.';
            // Any character that can't be part of a scheme, before any colon, makes this a path,
            // as in "./a.png".
            if (!schemeChar) return true;
        }
        return true;
    }

    private static string StripImagesOnce(string body, bool keepLocalFiles)
    {
        // Fast exit: a body with neither "![" nor "<img" has nothing to strip, so the same string
        // comes back and StripImages stops after one pass.
        if (body.IndexOf("![", StringComparison.Ordinal) < 0
            && body.IndexOf("<img", StringComparison.OrdinalIgnoreCase) < 0)
        {
            return body;
        }
        var sb = new System.Text.StringBuilder(body.Length);
        var i = 0;
        var lineStart = true;       // at a line's first column
        var blockStart = true;      // the previous line was blank (or there was none)
        var inListItem = false;     // the current block is a list item
        var lineEnd = 0;
        var paragraphEnd = 0;       // images never match across a blank line
        var skipImagesUntil = 0;    // an unclosed `![` makes the rest of its paragraph prose
        while (i < body.Length)
        {
            if (lineStart)
            {
                lineEnd = LineEnd(body, i);
                var nextLine = lineEnd < body.Length ? lineEnd + 1 : body.Length;
                var line = body.AsSpan(i, lineEnd - i);
                if (IsBlank(line))
                {
                    // The blank line is copied as is and marks the next line as the start of a
                    // block.
                    sb.Append(body, i, nextLine - i);
                    blockStart = true;
                    i = nextLine;
                    continue;
                }
                // An unclosed fence returns -1. Its lines are then scanned like prose, so images
                // inside it are stripped.
                var fence = FencedBlockEnd(body, i);
                if (fence > 0)
                {
                    sb.Append(body, i, fence - i);
                    blockStart = false;
                    inListItem = false;
                    i = fence;
                    continue;
                }
                // CommonMark §4.4: an indented code block can't interrupt a paragraph,
                // and indented list continuation is not code.
                if (blockStart && !inListItem && IsIndented(line))
                {
                    sb.Append(body, i, nextLine - i);
                    blockStart = false;
                    i = nextLine;
                    continue;
                }
                // A list item's continuation lines begin with whitespace. Tracking this keeps an
                // indented continuation line from being read as an indented code block.
                inListItem = IsListItem(line) || (inListItem && char.IsWhiteSpace(line[0]));
                blockStart = false;
                // ParagraphEnd is worked out once per paragraph, at its first line. Later lines in
                // the same paragraph reuse the bound, so an image can span lines but never a blank
                // line.
                if (i >= paragraphEnd) paragraphEnd = ParagraphEnd(body, i);
                lineStart = false;
            }
            // After a copied code span or escape, the position may be past lineEnd, so the bound
            // moves to the line actually being read.
            if (i > lineEnd) lineEnd = LineEnd(body, i);
            var c = body[i];
            if (c == '\n')
            {
                sb.Append(c);
                i += 1;
                lineStart = true;
            }
            else if (c == '\\' && i + 1 < lineEnd)
            {
                // CommonMark backslash escape: the pair stays together, so a
                // `\!` can never combine with a following `[` into image syntax.
                sb.Append(body, i, 2);
                i += 2;
            }
            else if (c == '`')
            {
                // Inline code span: image syntax inside it stays put. No matched
                // closer copies just the run, so a later real image stays reachable.
                int run = BacktickRun(body, i, lineEnd);
                int close = ClosingBacktickRun(body, i + run, lineEnd, run);
                // With no matching closer, only the opening backtick run is copied. For example,
                // "`` ![a](b)" with no second "``" still strips the image that follows.
                int consumed = close < 0 ? run : close + run - i;
                sb.Append(body, i, consumed);
                i += consumed;
            }
            else
            {
                // Past skipImagesUntil, any "![" is plain text until the paragraph ends, so later
                // exclamation-bracket pairs in it are copied unchanged.
                if (c == '!' && i + 1 < body.Length && body[i + 1] == '[' && i >= skipImagesUntil)
                {
                    if (TryMatchImage(body, i, paragraphEnd,
                        out var altStart, out var altEnd, out var end, out var targetStart, out var targetEnd))
                    {
                        if (keepLocalFiles && IsLocalFileTarget(body.AsSpan(targetStart, targetEnd - targetStart)))
                        {
                            // A local-file image keeps its markup, but its alt text is stripped
                            // once more so nested images inside it still lose a level on this
                            // pass.
                            var alt = body.Substring(altStart, altEnd - altStart);
                            if (alt.Contains("![", StringComparison.Ordinal)
                                || alt.Contains("<img", StringComparison.OrdinalIgnoreCase))
                            {
                                alt = StripImagesOnce(alt, keepLocalFiles);
                            }
                            sb.Append("![").Append(alt).Append(body, altEnd, end - altEnd);
                            i = end;
                            continue;
                        }
                        // Only the alt text goes out. The brackets, the parentheses and the target
                        // are dropped, so "![logo](x.png)" becomes "logo".
                        sb.Append(body, altStart, altEnd - altStart);
                        i = end;
                        continue;
                    }
                    // When no "](" follows before the paragraph ends, no later "![" in that
                    // paragraph can close either. Skipping them keeps the rescan from going
                    // quadratic.
                    if (altEnd < 0) skipImagesUntil = paragraphEnd;
                }
                else if (c == '<' && StartsHtmlImage(body, i))
                {
                    // The whole tag is removed with no text left behind, because HTML images keep
                    // no alt text.
                    var htmlEnd = HtmlImageEnd(body, i, paragraphEnd);
                    if (htmlEnd > 0)
                    {
                        i = htmlEnd;
                        continue;
                    }
                }
                sb.Append(c);
                i += 1;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Matches `![alt](target)` starting at <paramref name="start"/>, reading no further than
    /// <paramref name="limit"/>. <paramref name="altEnd"/> stays -1 when no `](` was found.
    /// Quoted titles are skipped; the target's parentheses may nest up to eight deep.
    /// </summary>
    private static bool TryMatchImage(string body, int start, int limit,
        out int altStart, out int altEnd, out int end, out int targetStart, out int targetEnd)
    {
        altStart = start + 2;
        altEnd = -1;
        end = -1;
        targetStart = -1;
        targetEnd = -1;

        var open = -1;
        for (var i = altStart; i < limit; i++)
        {
            var c = body[i];
            if (c == '\\')
            {
                // A backslash skips the next character, so "\]" never closes the alt text.
                i++;
            }
            else if (c == ']')
            {
                var next = i + 1;
                // At most one whitespace character is allowed between "]" and "(". More than one
                // and this is not taken as an image.
                if (next < limit && char.IsWhiteSpace(body[next])) next++;
                if (next < limit && body[next] == '(')
                {
                    altEnd = i;
                    open = next;
                    break;
                }
            }
        }
        if (open < 0) return false;

        var depth = 1;
        var quote = '\0';
        for (var i = open + 1; i < limit; i++)
        {
            var c = body[i];
            if (c == '\\')
            {
                i++;
            }
            else if (quote != '\0')
            {
                if (c == quote) quote = '\0';
            }
            else if (c is '"' or '\'' && char.IsWhiteSpace(body[i - 1]))
            {
                quote = c;
            }
            else if (c == '(')
            {
                // Nesting is capped at 8 open parentheses. A deeper target fails the match and is
                // left as text.
                if (++depth > 8) return false;
            }
            else if (c == ')')
            {
                if (--depth <= 0)
                {
                    end = i + 1;
                    targetStart = open + 1;
                    targetEnd = i;
                    return true;
                }
            }
        }
        return false;
    }

    private static bool StartsHtmlImage(string body, int i)
        => i + 4 <= body.Length
           && body.AsSpan(i, 4).Equals("<img".AsSpan(), StringComparison.OrdinalIgnoreCase)
           && (i + 4 == body.Length || body[i + 4] is '/' or '>' || char.IsWhiteSpace(body[i + 4]));

    /// <summary>End (exclusive) of an HTML <c>img</c> tag, or -1 if it doesn't close before <paramref name="limit"/>.</summary>
    private static int HtmlImageEnd(string body, int start, int limit)
    {
        var quote = '\0';
        for (var i = start + 4; i < limit; i++)
        {
            var c = body[i];
            if (quote != '\0')
            {
                if (c == quote) quote = '\0';
            }
            else if (c is '"' or '\'')
            {
                quote = c;
            }
            else if (c == '<')
            {
                // A "<" before the closing ">" means this is not a whole tag. It is left as text
                // instead of the strip eating the next tag too.
                return -1;
            }
            else if (c == '>')
            {
                return i + 1;
            }
        }
        return -1;
    }

    private static int LineEnd(string body, int from)
    {
        var nl = body.IndexOf('\n', from);
        return nl >= 0 ? nl : body.Length;
    }

    /// <summary>Start of the first blank line after <paramref name="from"/>, or the body's end.</summary>
    private static int ParagraphEnd(string body, int from)
    {
        var i = from;
        while (i < body.Length)
        {
            var le = LineEnd(body, i);
            // The starting line is never taken as blank, so a paragraph always takes in at least
            // its first line.
            if (i > from && IsBlank(body.AsSpan(i, le - i))) return i;
            i = le < body.Length ? le + 1 : body.Length;
        }
        return body.Length;
    }

    private static bool IsBlank(ReadOnlySpan<char> line)
    {
        foreach (var c in line)
        {
            if (!char.IsWhiteSpace(c)) return false;
        }
        return true;
    }

    /// <summary>Leading-space count of a line.</summary>
    private static int Indent(ReadOnlySpan<char> line)
    {
        int i = 0;
        while (i < line.Length && line[i] == ' ') i++;
        return i;
    }

    private static bool IsIndented(ReadOnlySpan<char> line)
        => line[0] == '\t' || Indent(line) >= 4;

    /// <summary>A bullet (`*`, `+`, `-`) or ordered (`1.`, `1)`) list item line, ≤3 spaces of indent.</summary>
    private static bool IsListItem(ReadOnlySpan<char> line)
    {
        var indent = Indent(line);
        // More than three spaces of indent is code, not a list item.
        if (indent > 3 || indent >= line.Length) return false;
        if (line[indent] is '*' or '+' or '-')
            return indent + 1 < line.Length && line[indent + 1] is ' ' or '\t';

        var digits = indent;
        while (digits < line.Length && char.IsAsciiDigit(line[digits])) digits++;
        // An ordered item needs digits, then ")" or ".", then a space or tab. "1.5" is therefore
        // not a list item.
        return digits > indent && digits + 1 < line.Length
            && line[digits] is ')' or '.'
            && line[digits + 1] is ' ' or '\t';
    }

    /// <summary>
    /// End (exclusive) of the fenced code block whose opening line starts at
    /// <paramref name="lineStart"/> (≤3-space indent, matched close of at least
    /// the opener's length on the same character), or -1 if the line doesn't
    /// open one or the fence never closes.
    /// </summary>
    private static int FencedBlockEnd(string body, int lineStart)
    {
        var openEnd = LineEnd(body, lineStart);
        var run = FenceRun(body.AsSpan(lineStart, openEnd - lineStart), out var marker);
        if (run == 0) return -1;
        var i = openEnd < body.Length ? openEnd + 1 : body.Length;
        while (i < body.Length)
        {
            var le = LineEnd(body, i);
            // The closing run must use the same marker and be at least as long as the opener, so
            // "```" can't close a "````" fence.
            var closes = FenceRun(body.AsSpan(i, le - i), out var close) >= run && close == marker;
            i = le < body.Length ? le + 1 : body.Length;
            if (closes) return i;
        }
        return -1;
    }

    /// <summary>Length and marker of a fence line's opening-or-closing run (≤3 spaces of indent).</summary>
    private static int FenceRun(ReadOnlySpan<char> line, out char marker)
    {
        marker = '\0';
        var indent = Indent(line);
        if (indent > 3 || indent >= line.Length || line[indent] is not ('`' or '~')) return 0;
        var m = line[indent];
        int run = 0;
        while (indent + run < line.Length && line[indent + run] == m) run++;
        // Fewer than three backticks or tildes is inline code, not a fence.
        if (run < 3) return 0;
        marker = m;
        return run;
    }

    private static int BacktickRun(string body, int from, int limit)
    {
        int run = 0;
        while (from + run < limit && body[from + run] == '`') run++;
        return run;
    }

    /// <summary>Start of the next backtick run of exactly <paramref name="length"/>, or -1.</summary>
    private static int ClosingBacktickRun(string body, int from, int limit, int length)
    {
        for (var i = from; i < limit; i++)
        {
            if (body[i] != '`') continue;
            var run = BacktickRun(body, i, limit);
            if (run == length) return i;
            // Skips the rest of a run of the wrong length, so "```" never counts as a closer for a
            // single backtick.
            i += run - 1;
        }
        return -1;
    }
}
