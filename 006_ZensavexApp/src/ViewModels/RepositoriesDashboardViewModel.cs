/*
 * Builds the state for a dashboard that spans all repositories: per-repository rows filtered by a
 * search text and a status lens, a needs-attention list ranked by urgency, live agent and
 * attention counts, and activity and AI-usage figures for a chosen period. Rows and attention
 * entries combine the repository view-model tree with the health service's current snapshot.
 * Health-change events pass through the posting delegate and update only the affected row.
 * ActivateAsync does the full rebuild and starts a stats load, and each period change starts
 * another load that cancels the previous one. A stats source that fails or is missing leaves its
 * figures at "Unavailable".
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using Zensavex.App.Controls;
using Zensavex.App.Services;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using DailyActivityPoint = Zensavex.Application.Services.DailyActivityPoint;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>The cross-repo dashboard. KPIs, the Activity chart, per-repo rows and the
/// attention list combine RUNTIME state (agent status, repo health) with SQLite AUDIT COUNTERS (activity
/// totals, AI-session stats). Every async update marshals through the small <see cref="_post"/>
/// seam (UI thread in the app). Tolerant of missing services: always "Unavailable" instead of a
/// spinner.</summary>
public partial class RepositoriesDashboardViewModel : ViewModelBase
{
    /// <summary>
    /// Null only with the parameterless constructor, in which case LoadStatsAsync returns at once.
    /// </summary>
    private readonly IServiceScopeFactory? _scopeFactory;
    private readonly IReadOnlyList<RepositoryNodeViewModel> _repositories;
    private readonly Action<Action> _post;
    private IRepoHealthService? _health;
    private IAgentSessionStatsService? _sessionStats;
    /// <summary>
    /// Source for the most recent stats load; a new load cancels it so a superseded run stops
    /// before writing any properties.
    /// </summary>
    private CancellationTokenSource? _loadCts;

    /// <summary>
    /// Design-time shape: no repositories, actions run inline and no services, so the stats texts
    /// keep their "Unavailable" defaults.
    /// </summary>
    public RepositoriesDashboardViewModel()
    {
        _repositories = Array.Empty<RepositoryNodeViewModel>();
        _post = a => a();
    }

    public RepositoriesDashboardViewModel(
        IServiceScopeFactory scopeFactory,
        IReadOnlyList<RepositoryNodeViewModel> repositories,
        Action<Action>? post = null)
    {
        _scopeFactory = scopeFactory;
        _repositories = repositories;
        _post = post ?? (a => Dispatcher.UIThread.Post(a));
        try
        {
            // The services are resolved once and kept in fields after this scope is disposed;
            // LoadStatsAsync makes its own scopes for the other services.
            using var scope = scopeFactory.CreateScope();
            _health = scope.ServiceProvider.GetService<IRepoHealthService>();
            _sessionStats = scope.ServiceProvider.GetService<IAgentSessionStatsService>();
        }
        catch
        {
            // Services unavailable — stats load "Unavailable" only.
        }

        // The handler runs OnHealthChanged through _post, so in the app the row update happens on
        // the UI thread.
        if (_health is not null)
            _health.RepositoryHealthChanged += (_, repoId) => _post(() => OnHealthChanged(repoId));
    }

    /// <summary>Toast service, set after construction.</summary>
    internal IToastService? Toasts { get; set; }

    // ---------- Period ------------------------------------------------------

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Is7d), nameof(Is30d), nameof(Is90d), nameof(PeriodLabel))]
    private int periodDays = 30;

    /// <summary>
    /// The returned task is discarded; LoadStatsAsync ends quietly on cancellation, and the source
    /// failures inside it are caught.
    /// </summary>
    partial void OnPeriodDaysChanged(int value) => _ = LoadStatsAsync();

    /// <summary>
    /// Radio-style pair: setting false is ignored, so only the option being checked changes
    /// PeriodDays, e.g. Is7d = true sets 7 and the attribute on periodDays re-notifies all three
    /// flags.
    /// </summary>
    public bool Is7d { get => PeriodDays == 7; set { if (value) PeriodDays = 7; } }
    public bool Is30d { get => PeriodDays == 30; set { if (value) PeriodDays = 30; } }
    public bool Is90d { get => PeriodDays == 90; set { if (value) PeriodDays = 90; } }

    public string PeriodLabel => $"last {PeriodDays} days";

    public string RepoCountLabel => SidebarCopy.RepositoryCountLabel(_repositories.Count);

    // ---------- Per-repository rows -----------------------------------------

    public ObservableCollection<DashboardRepoRowViewModel> RepoRows { get; } = new();
    public ObservableCollection<AttentionRowViewModel> AttentionRows { get; } = new();

    /// <summary>Search substring matched against the repository name and organisation label.</summary>
    [ObservableProperty]
    private string searchText = string.Empty;

    partial void OnSearchTextChanged(string value) => ApplyRowFilter();

    /// <summary>"all" | "active" | "attention" | "inactive" — AI is deliberately NOT a lens (agent AI
    /// usage is not attributed to repositories).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAllFilter), nameof(IsActiveFilter), nameof(IsAttentionFilter), nameof(IsInactiveFilter))]
    private string rowFilter = "all";

    partial void OnRowFilterChanged(string value) => ApplyRowFilter();

    /// <summary>
    /// Full unfiltered row set; RepoRows is only the visible subset rebuilt from it on every search
    /// or lens change.
    /// </summary>
    private List<DashboardRepoRowViewModel> _allRows = new();

    /// <summary>
    /// Same radio-style rule as the period flags: only a true value changes RowFilter.
    /// </summary>
    public bool IsAllFilter { get => RowFilter == "all"; set { if (value) RowFilter = "all"; } }
    public bool IsActiveFilter { get => RowFilter == "active"; set { if (value) RowFilter = "active"; } }
    public bool IsAttentionFilter { get => RowFilter == "attention"; set { if (value) RowFilter = "attention"; } }
    public bool IsInactiveFilter { get => RowFilter == "inactive"; set { if (value) RowFilter = "inactive"; } }

    /// <summary>Called when the dashboard page becomes visible: rebuild now, refresh health, then load
    /// the windowed stats.</summary>
    public Task ActivateAsync()
    {
        // RebuildRows already recomputes the KPIs, but KpiNeedsAttention reads AttentionRows, so
        // the KPIs are computed again after the attention list is rebuilt.
        RebuildRows();
        RebuildAttention();
        RecomputeKpis();
        // Requests a refresh for all repositories; the results arrive later through
        // RepositoryHealthChanged and OnHealthChanged.
        _health?.RequestRefresh(null);
        OnPropertyChanged(nameof(RepoCountLabel));
        return LoadStatsAsync();
    }

    /// <summary>Rebuilds every row from the current view-model tree + health snapshot, then applies the
    /// lens and search.</summary>
    private void RebuildRows()
    {
        var current = _health?.Current;
        // Rows are recreated from the tree each time, so the search and lens are kept on this view
        // model, not on the rows.
        _allRows = _repositories.Select(r => new DashboardRepoRowViewModel(r)).ToList();
        foreach (var row in _allRows)
            ApplyHealthToRow(row, current);
        ApplyRowFilter();
        RecomputeKpis();
    }

    private void ApplyRowFilter()
    {
        // A blank or whitespace-only search text matches every row.
        var q = SearchText.Trim();
        IEnumerable<DashboardRepoRowViewModel> rows = _allRows;
        if (q.Length > 0)
            rows = rows.Where(r => r.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                                   || (r.OrgLabel?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false));
        // Any lens value other than the three named ones shows all rows.
        rows = RowFilter switch
        {
            "active" => rows.Where(r => r.IsActive),
            "attention" => rows.Where(r => r.HasAttention),
            "inactive" => rows.Where(r => !r.IsActive),
            _ => rows
        };
        RepoRows.Clear();
        // Rows with attention come first, then active ones, then the rest by name ignoring case,
        // e.g. an inactive "alpha" with attention is listed above an active "beta" without.
        foreach (var row in rows.OrderByDescending(r => r.HasAttention)
                                .ThenByDescending(r => r.IsActive)
                                .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase))
            RepoRows.Add(row);
    }

    /// <summary>Called by MainWindowViewModel when agent/repository display state changes so the
    /// Needs-attention list and KPIs recompute.</summary>
    public void NotifyAgentStatusChanged()
    {
        RebuildAttention();
        RecomputeKpis();
    }

    /// <summary>Repo-wide health change: re-read the one repo's snapshot and refresh ONLY that row's
    /// issues, then rebuild the attention list and KPIs.</summary>
    private void OnHealthChanged(Guid repositoryId)
    {
        var current = _health?.Current;
        // An id with no matching row is skipped, but the attention list and KPIs are still
        // rebuilt.
        var row = _allRows.FirstOrDefault(r => r.Node.Id == repositoryId);
        if (row is not null)
            ApplyHealthToRow(row, current);
        RebuildAttention(current);
        RecomputeKpis();
    }

    private void ApplyHealthToRow(DashboardRepoRowViewModel row, IReadOnlyDictionary<Guid, RepoHealthSnapshot>? current)
    {
        // Without a snapshot entry the row keeps its existing Issues and HasHealthAttention
        // values.
        if (current is null || !current.TryGetValue(row.Node.Id, out var h))
            return;
        var issues = new List<string>();
        if (h.ConflictCount > 0) issues.Add("merge conflict");
        if (h.DivergedCount > 0) issues.Add("diverged");
        if (h.UnpushedCount > 0) issues.Add("unpushed");
        if (h.MissingPathCount > 0) issues.Add("path missing");
        // "dirty" appears only when no other health issue does and never sets HasHealthAttention;
        // conflicts 1 with dirty 2 gives "merge conflict", dirty alone gives "dirty".
        if (issues.Count == 0 && h.DirtyCount > 0) issues.Add("dirty");
        // A waiting agent is placed first, e.g. "agent waiting · unpushed"; it is only shown when
        // the repository has a health entry, because of the early return above.
        if (row.Node.AgentWorkspaces.Any(w => w.IsAgentWaiting)) issues.Insert(0, "agent waiting");
        row.Issues = string.Join(" · ", issues);
        row.HasHealthAttention = h.ConflictCount > 0 || h.DivergedCount > 0 || h.UnpushedCount > 0 || h.MissingPathCount > 0;
    }

    // ---------- Needs attention ---------------------------------------------

    /// <summary>RUNTIME/HEALTH entries only (agent state from the view-model tree + repo-health snapshot)
    /// — ordered most-urgent first. Empty when nothing needs attention; rows are tied to their repository
    /// and (where applicable) the worktree.</summary>
    private void RebuildAttention(IReadOnlyDictionary<Guid, RepoHealthSnapshot>? current = null)
    {
        // OnHealthChanged passes the snapshot it already read, so the row and the attention list
        // use the same data.
        current ??= _health?.Current;
        var attention = new List<AttentionRowViewModel>();
        foreach (var repo in _repositories)
        {
            // Each workspace adds at most one entry: waiting is checked before failed, and failed
            // before done.
            foreach (var w in repo.AgentWorkspaces)
            {
                if (w.IsAgentWaiting)
                    attention.Add(new AttentionRowViewModel(AttentionKind.AgentWaiting, repo.DisplayName,
                        "Waiting for your input: " + w.WorkspaceDisplayName, "Open", repo, w));
                else if (w.IsAgentFailed)
                    attention.Add(new AttentionRowViewModel(AttentionKind.AgentFailed, repo.DisplayName,
                        "Stopped with an error: " + w.WorkspaceDisplayName, "Open", repo, w));
                else if (w.IsAgentDone)
                    attention.Add(new AttentionRowViewModel(AttentionKind.AgentDone, repo.DisplayName,
                        "Ready for review: " + w.WorkspaceDisplayName, "Review", repo, w));
            }

            // Adds one entry per nonzero health counter; dirty worktrees never produce an
            // attention entry.
            if (current is not null && current.TryGetValue(repo.Id, out var h))
            {
                if (h.ConflictCount > 0)
                    attention.Add(new AttentionRowViewModel(AttentionKind.Conflict, repo.DisplayName,
                        WorktreeCountLabel(h.ConflictCount, "merge conflict", "merge conflicts"), "Resolve", repo, null));
                if (h.DivergedCount > 0)
                    attention.Add(new AttentionRowViewModel(AttentionKind.Diverged, repo.DisplayName,
                        WorktreeCountLabel(h.DivergedCount, "branch diverged from origin", "branches diverged from origin"), "Open", repo, null));
                if (h.UnpushedCount > 0)
                    attention.Add(new AttentionRowViewModel(AttentionKind.Unpushed, repo.DisplayName,
                        WorktreeCountLabel(h.UnpushedCount, "workspace with unpushed commits", "workspaces with unpushed commits"), "Open", repo, null));
                if (h.MissingPathCount > 0)
                    attention.Add(new AttentionRowViewModel(AttentionKind.PathMissing, repo.DisplayName,
                        "Workspace folder is missing", "Open", repo, null));
            }
        }

        // OrderBy is stable, so entries of equal rank keep repository order and then workspace
        // order; PathMissing falls into the last rank, 6.
        var ordered = attention.OrderBy(r => r.Kind switch
        {
            AttentionKind.AgentWaiting => 0,
            AttentionKind.AgentFailed => 1,
            AttentionKind.Conflict => 2,
            AttentionKind.Diverged => 3,
            AttentionKind.Unpushed => 4,
            AttentionKind.AgentDone => 5,
            _ => 6
        }).ToList();

        AttentionRows.Clear();
        foreach (var row in ordered)
            AttentionRows.Add(row);
        // HasAttentionRows is computed from the collection, so its change has to be raised by
        // hand.
        OnPropertyChanged(nameof(HasAttentionRows));
    }

    public bool HasAttentionRows => AttentionRows.Count > 0;

    /// <summary>
    /// 1 gives "1 merge conflict" and 3 gives "3 merge conflicts"; callers only pass counts above
    /// zero.
    /// </summary>
    private static string WorktreeCountLabel(int count, string singular, string plural)
        => count == 1 ? $"1 {singular}" : $"{count} {plural}";

    // ---------- KPIs ---------------------------------------------------------

    [ObservableProperty]
    private int kpiNeedsAttention;

    /// <summary>
    /// Null until the first stats load finishes; each later load replaces the whole list.
    /// </summary>
    [ObservableProperty]
    private int kpiActiveAgents;

    [ObservableProperty]
    private IReadOnlyList<ActivityBarPoint>? chartPoints;

    /// <summary>
    /// This text and the ones below change only in LoadStatsAsync and go back to "Unavailable" when
    /// their source fails on a later load.
    /// </summary>
    [ObservableProperty]
    private string kpiWorkspacesCreated = "Unavailable";

    [ObservableProperty]
    private string kpiMyCommits = "Unavailable";

    [ObservableProperty]
    private string aiSessionsText = "Unavailable";

    [ObservableProperty]
    private string aiObservedTimeText = "Unavailable";

    [ObservableProperty]
    private string aiInputTokensText = "Unavailable";

    [ObservableProperty]
    private string aiOutputTokensText = "Unavailable";

    [ObservableProperty]
    private string aiCacheReadText = "Unavailable";

    [ObservableProperty]
    private string aiCostText = "Unavailable";

    private void RecomputeKpis()
    {
        // Relies on AttentionRows having been rebuilt first.
        KpiNeedsAttention = AttentionRows.Count;
        KpiActiveAgents = _repositories
            .SelectMany(r => r.AgentWorkspaces)
            .Count(w => w.IsAgentActive);
    }

    /// <summary>Run the windowed stats once: the activity audit-counter series (bar chart + KPI totals),
    /// the AI-session stats and the AI usage/token totals, from a scoped service provider. Every
    /// failure degrades to the same state ("Unavailable" KPIs, empty chart).</summary>
    private async Task LoadStatsAsync()
    {
        if (_scopeFactory is null)
            return;
        _loadCts?.Cancel();
        // The local copy lets this run check its own token even after a newer load replaces
        // _loadCts.
        var cts = _loadCts = new CancellationTokenSource();
        try
        {
            // The period is read once, so every query in this run uses the same window even if
            // PeriodDays changes meanwhile.
            var days = PeriodDays;

            IReadOnlyList<DailyActivityPoint> activity = Array.Empty<DailyActivityPoint>();
            var activityAvailable = false;
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var stats = scope.ServiceProvider.GetService<IActivityStatsService>();
                if (stats is not null)
                {
                    activity = await stats.GetDailyActivityAsync(repositoryId: null, days, cts.Token);
                    // Set only when the call returns, so a missing service and a failing call both
                    // leave the totals "Unavailable".
                    activityAvailable = true;
                }
            }
            catch (OperationCanceledException) { throw; }
            catch { }

            IReadOnlyList<AgentSessionDaily> sessions = Array.Empty<AgentSessionDaily>();
            var usage = AiUsagePeriodSummary.Empty;
            var usageAvailable = false;
            if (_sessionStats is not null)
            {
                // Worktree paths from every repository, with empty ones dropped and duplicates
                // removed by exact comparison.
                var paths = _repositories.SelectMany(r => r.Worktrees).Select(w => w.Path)
                    .Where(p => !string.IsNullOrEmpty(p)).Distinct(StringComparer.Ordinal).ToList();

                // Only profiles with an explicit stored config directory contribute.
                IReadOnlyList<string>? claudeConfigDirs = null;
                // If the profile service is missing or fails, the directory list stays null and is
                // passed on as null.
                try
                {
                    using var scope = _scopeFactory.CreateScope();
                    var profiles = scope.ServiceProvider.GetService<IClaudeProfileService>();
                    if (profiles is not null)
                    {
                        var all = await profiles.ListAsync(cts.Token);
                        claudeConfigDirs = all.Select(p => p.ConfigDirectory).Where(d => !string.IsNullOrWhiteSpace(d)).Select(d => d!).ToList();
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch { }

                try
                {
                    // Both calls share one try, so if the usage call fails the per-day sessions
                    // still reach the chart while the usage texts show "Unavailable".
                    sessions = await _sessionStats.GetSessionsPerDayAsync(paths, days, claudeConfigDirs, cts.Token);
                    usage = await _sessionStats.GetUsageAsync(paths, days, claudeConfigDirs, cts.Token);
                    usageAvailable = true;
                }
                catch (OperationCanceledException) { throw; }
                catch { }
            }

            // A superseded run stops here if its services returned without honouring the token.
            if (cts.IsCancellationRequested) return;

            // Lookup by date; an activity day with no session record gets 0 sessions from
            // GetValueOrDefault.
            var sessionsByDay = sessions.ToDictionary(s => s.LocalDate, s => s.Sessions);
            var points = new List<ActivityBarPoint>();
            foreach (var point in activity)
                points.Add(new ActivityBarPoint(point.LocalDate, point.MyCommits, point.WorkspacesCreated,
                    sessionsByDay.GetValueOrDefault(point.LocalDate)));
            // With no activity points, the chart is built from sessions alone, with zero commits
            // and workspaces.
            if (points.Count == 0 && sessions.Count > 0)
                points.AddRange(sessions.Select(s => new ActivityBarPoint(s.LocalDate, 0, 0, s.Sessions)));
            ChartPoints = points;
            KpiWorkspacesCreated = activityAvailable ? activity.Sum(p => p.WorkspacesCreated).ToString() : "Unavailable";
            KpiMyCommits = activityAvailable ? activity.Sum(p => p.MyCommits).ToString() : "Unavailable";

            // AI statistics: one period summary per metric.
            AiSessionsText = usageAvailable ? usage.Sessions.ToString() : "Unavailable";
            // Depends only on ObservedTime having a value, not on usageAvailable; 26.5 hours shows
            // as "26h 30m".
            AiObservedTimeText = usage.ObservedTime is { } observed
                ? $"{(int)observed.TotalHours}h {observed.Minutes:00}m"
                : "Unavailable";
            AiInputTokensText = usageAvailable ? FormatTokens(usage.Tokens.InputTokens) : "Unavailable";
            AiOutputTokensText = usageAvailable ? FormatTokens(usage.Tokens.OutputTokens) : "Unavailable";
            AiCacheReadText = usageAvailable ? FormatTokens(usage.Tokens.CacheReadTokens) : "Unavailable";
            AiCostText = FormatAiCost(usage);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>Cost card text. When only some sessions reported a cost, the card states the
    /// denominator ("12 of 58 sessions"). No cost ⇒ the standard "Unavailable" wording.</summary>
    internal static string FormatAiCost(AiUsagePeriodSummary usage)
    {
        // A cost of 3.456 with 12 of 58 sessions reporting gives "$3.46 · 12 of 58 sessions"; if
        // all 58 or none reported it gives just "$3.46".
        if (usage.ReportedCostUsd is not { } cost)
            return "Unavailable";
        var text = "$" + cost.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        return usage.CostSessions > 0 && usage.CostSessions < usage.Sessions
            ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{text} · {usage.CostSessions} of {usage.Sessions} sessions")
            : text;
    }

    /// <summary>
    /// 2_400_000 gives "2.4M", 15_600 gives "16k" and 742 is shown as is.
    /// </summary>
    private static string FormatTokens(long value) => value switch
    {
        >= 1_000_000 => $"{value / 1_000_000.0:0.#}M",
        >= 1_000 => $"{value / 1_000.0:0}k",
        _ => value.ToString()
    };

    /// <summary>Test seam: substitute the health/session-stats services after construction (a scope
    /// factory built from a throwaway ServiceCollection would resolve null otherwise). The new health
    /// instance gets subscribed.</summary>
    internal void OverrideServicesForTests(IRepoHealthService? health, IAgentSessionStatsService? sessionStats)
    {
        if (_health is not null)
            _health = null;
        // The new health instance is subscribed with the same posting handler as in the
        // constructor.
        _health = health;
        _sessionStats = sessionStats;
        if (_health is not null)
            _health.RepositoryHealthChanged += (_, repoId) => _post(() => OnHealthChanged(repoId));
    }
}
