using System.Collections.ObjectModel;
using System.Collections.Immutable;
using System.Globalization;
using Zensavex.App.Services;
using Zensavex.App.Services.AgentConfig;
using Zensavex.App.Services.SkillCatalog;
using Zensavex.App.Services.Skills;
using Zensavex.Application.Services;
using Zensavex.Application.Services.SkillCatalog;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lucide.Avalonia;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The whole page: a searchable catalog over the agents' own marketplaces, plus the action that
/// installs what the card describes. One filter narrows every harness at once, because most entries
/// arrive in every harness, and a target picker on the card says where this one goes.
/// </summary>
public partial class SkillCatalogViewModel : ViewModelBase
{
    private readonly IServiceScopeFactory? _scopeFactory;
    private int _loadSeq;
    private string? _workspacePath;
    private Guid? _repositoryId;

    /// <summary>
    /// The last snapshot the service returned, kept whole so <see cref="ApplyFilter"/> can narrow
    /// without another round trip or losing what the service refused to read.
    /// </summary>
    private SkillCatalogSnapshot _snapshot = SkillCatalogSnapshot.Empty;

    /// <summary>
    /// The current page's rows. Never replaced, only cleared and refilled.
    /// </summary>
    public ObservableCollection<CatalogRowViewModel> Rows { get; } = new();

    /// <summary>Every loaded entry after the filters, sorted — the full set split into pages of <see cref="PageSize"/>.</summary>
    private List<CatalogEntry> _matches = new();

    /// <summary>Entries per page.</summary>
    internal const int PageSize = 50;

    private int _pageIndex;
    private int _pageCount;
    private int _hiddenUnavailable;

    /// <summary>
    /// The entry behind the open card.
    /// </summary>
    private CatalogEntry? _selectedEntry;

    /// <summary>
    /// True while the row collection is being rebuilt, so <see cref="OnSelectedRowChanged"/> cannot
    /// undo what the user just clicked by writing a null row back in its place.
    /// </summary>
    private bool _replacingRows;

    [ObservableProperty]
    private CatalogRowViewModel? selectedRow;

    [ObservableProperty]
    private CatalogCardViewModel? card;

    [ObservableProperty]
    private bool isLoading;

    [ObservableProperty]
    private bool hasLoaded;

    [ObservableProperty]
    private string? sourcesText;

    [ObservableProperty]
    private string? offlineText;

    [ObservableProperty]
    private bool officialMarketplaceMissing;

    [ObservableProperty]
    private bool hasNoMatches;

    [ObservableProperty]
    private bool hasPages;

    [ObservableProperty]
    private bool officialOnly;

    [ObservableProperty]
    private bool showInstalled;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPopularSort), nameof(IsNameSort))]
    private bool sortByName;

    [ObservableProperty]
    private bool showUnavailable;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(InstallCommand), nameof(RemoveCommand), nameof(AddOfficialMarketplaceCommand))]
    private bool isWorking;

    [ObservableProperty]
    private string countLabel = string.Empty;

    [ObservableProperty]
    private string noMatchesText = "Nothing matches";

    [ObservableProperty]
    private string rangeLabel = string.Empty;

    [ObservableProperty]
    private string pageLabel = string.Empty;

    public SkillCatalogViewModel()
    {
    }

    public SkillCatalogViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    /// <summary>Owns the card, so what is open cannot disagree with the row that was clicked.</summary>
    private void SelectEntry(CatalogEntry? entry)
    {
        // Entries are compared by reference, so a re-filter that finds the same object keeps the
        // existing card. A new object with the same Key gets a fresh card.
        if (ReferenceEquals(entry, _selectedEntry))
        {
            return;
        }
        _selectedEntry = entry;
        RebuildCard();
    }

    /// <summary>
    /// Builds the card for <see cref="_selectedEntry"/>. A fresh card rather than refreshed bindings.
    /// </summary>
    private void RebuildCard() =>
        Card = _selectedEntry == null ? null : new CatalogCardViewModel(_selectedEntry, Targets());

    /// <summary>
    /// The page layout scrolls to the top when this fires.
    /// </summary>
    public event EventHandler? ScrollToTopRequested;

    [RelayCommand(CanExecute = nameof(CanGoToNextPage))]
    private void NextPage()
    {
        // The check is repeated because a binding can invoke the command after CanExecute has gone
        // stale.
        if (!CanGoToNextPage())
        {
            return;
        }

        _pageIndex++;
        ShowPage(scrollToTop: true);
    }

    /// <summary>
    /// With zero or one page, there is no next page.
    /// </summary>
    private bool CanGoToNextPage() => _pageIndex < _pageCount - 1;

    [RelayCommand(CanExecute = nameof(CanGoToPreviousPage))]
    private void PreviousPage()
    {
        if (!CanGoToPreviousPage())
        {
            return;
        }

        _pageIndex--;
        ShowPage(scrollToTop: true);
    }

    private bool CanGoToPreviousPage() => _pageIndex > 0;

    // Filter chips. Each setter acts only on true, so exactly one chip in each group is checked.

    public bool IsAllKinds
    {
        get => KindFilter == "all";
        set
        {
            if (value)
            {
                KindFilter = "all";
            }
        }
    }

    public bool IsPluginKind
    {
        get => KindFilter == "plugin";
        set
        {
            if (value)
            {
                KindFilter = "plugin";
            }
        }
    }

    public bool IsMcpKind
    {
        get => KindFilter == "mcp";
        set
        {
            if (value)
            {
                KindFilter = "mcp";
            }
        }
    }

    public bool IsSkillKind
    {
        get => KindFilter == "skill";
        set
        {
            if (value)
            {
                KindFilter = "skill";
            }
        }
    }

    public bool IsPopularSort
    {
        get => !SortByName;
        set
        {
            if (value)
            {
                SortByName = false;
            }
        }
    }

    public bool IsNameSort
    {
        get => SortByName;
        set
        {
            if (value)
            {
                SortByName = true;
            }
        }
    }

    /// <summary>
    /// Kind is <c>all</c>, <c>plugin</c>, <c>mcp</c> or <c>skill</c>.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAllKinds), nameof(IsPluginKind), nameof(IsSkillKind), nameof(IsMcpKind))]
    private string kindFilter = "all";

    public void SetFilter(string search, string harness)
    {
        var trimmed = search.Trim();
        // Comparing the trimmed text skips re-filtering, and the jump to page one, when only
        // surrounding spaces changed.
        if (trimmed == _search && harness == _harness)
        {
            return;
        }

        _search = trimmed;
        _harness = harness;
        ApplyFilter();
    }

    public void SetWorkspace(string? worktreePath, Guid? repositoryId)
    {
        _workspacePath = worktreePath;
        _repositoryId = repositoryId;
        // The card's targets depend on the workspace, so the card is rebuilt. The workspace Claude
        // directory is recomputed only on the next activation.
        RebuildCard();
    }

    private string _search = string.Empty;
    private string _harness = "all";
    private string? _workspaceConfigDir;

    private IReadOnlyList<CatalogClaudeTarget> _claudeTargets = new[]
    {
        // Overwritten on first load.
        new CatalogClaudeTarget(null, "Default"),
    };

    /// <summary>Shows what is cached, then fetches. All of it runs off the UI thread.</summary>
    public async Task ActivateAsync()
    {
        if (_scopeFactory is null)
        {
            return;
        }
        // Each load takes a new sequence number; an older load that finishes later sees a
        // different number and writes nothing, so a slow first activation cannot overwrite a newer
        // refresh.
        var seq = ++_loadSeq;
        // The spinner shows only on the first load; later activations keep the current rows on
        // screen while they refresh.
        IsLoading = !HasLoaded;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var profiles = scope.ServiceProvider.GetService<IClaudeProfileService>();
            var targets = await ClaudePluginProfiles.TargetsAsync(profiles);
            // Targets are refreshed before the card is rebuilt and before Context() is built, so
            // both use the current profiles.
            _claudeTargets = targets.Select(t => new CatalogClaudeTarget(t.ConfigDir, t.Label)).ToList();

            // The workspace's Claude directory, so installing into "this workspace" targets the
            // profile the workspace launches Claude under rather than the default one.
            _workspaceConfigDir = null;
            // The workspace profile is looked up only when a workspace is set, the profile service
            // exists, and the workspace has a launch record with a Claude profile id.
            if (_workspacePath is { } worktreePath
                && profiles is not null
                && scope.ServiceProvider.GetService<IWorkspaceLaunchService>() is { } launches
                && await launches.GetAsync(worktreePath) is { ClaudeProfileId: { } profileId })
            {
                _workspaceConfigDir = await profiles.GetConfigDirectoryAsync(profileId);
            }
            RebuildCard();

            var catalog = scope.ServiceProvider.GetService<ISkillCatalogService>();
            if (catalog is null)
            {
                return;
            }
            var context = Context();

            // Cached data at once, then a fresh fetch.
            var cached = await catalog.GetCachedAsync(context);
            // A newer load started while the cache was being read, so this one stops before it
            // touches the page.
            if (seq != _loadSeq)
            {
                return;
            }
            // An empty cache is not applied, so the page never flashes "nothing matches" before
            // the fetch answers.
            if (cached.Entries.Count > 0)
            {
                Apply(cached);
            }

            // The fresh fetch is applied only if no newer load started meanwhile; force is false
            // here, and only the Refresh button passes true.
            var refreshed = await catalog.RefreshAsync(context, force: false);
            if (seq == _loadSeq)
            {
                Apply(refreshed);
            }
        }
        catch (Exception)
        {
            // Say the page is broken rather than empty — the empty state reads as "nothing matches",
            // which is the wrong instruction.
            if (seq == _loadSeq)
            {
                ErrorMessage = "Couldn't load the catalog.";
            }
        }
        finally
        {
            // Only the newest load clears the spinner and marks the page loaded; an outdated load
            // leaves both flags to the load that replaced it.
            if (seq == _loadSeq)
            {
                IsLoading = false;
                HasLoaded = true;
            }
        }
    }

    /// <summary>Refetches over the network (the Refresh button).</summary>
    [RelayCommand]
    public async Task RefreshAsync()
    {
        if (_scopeFactory is null)
        {
            return;
        }
        // Bumping the sequence also cancels the effect of any activation still in flight.
        var seq = ++_loadSeq;
        IsLoading = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var catalog = scope.ServiceProvider.GetService<ISkillCatalogService>();
            if (catalog is null)
            {
                return;
            }
            var refreshed = await catalog.RefreshAsync(Context(), force: true);
            if (seq == _loadSeq)
            {
                Apply(refreshed);
            }
        }
        catch (Exception)
        {
            if (seq == _loadSeq)
            {
                ErrorMessage = "Couldn't refresh the catalog.";
            }
        }
        finally
        {
            if (seq == _loadSeq)
            {
                IsLoading = false;
            }
        }
    }

    private SkillCatalogContext Context() => new(_claudeTargets, _workspacePath, _repositoryId);

    /// <summary>
    /// Shows a snapshot: the source and offline lines, then the filter.
    /// </summary>
    internal void Apply(SkillCatalogSnapshot value)
    {
        ErrorMessage = null;
        _snapshot = value;
        OfficialMarketplaceMissing = value.ClaudeOfficialMarketplaceMissing;
        SourcesText = value.Sources.Count == 0
            ? null
            : "Data: " + string.Join(" · ", value.Sources.Select(s => s.FetchedAt is { } fetched
                ? $"{s.Name} {fetched.ToLocalTime().ToString("HH:mm", CultureInfo.CurrentCulture)}{(s.FromCache ? " (cached)" : "")}"
                : $"{s.Name} —"));

        // Despite the name, this list holds every source that has data at all; a source with no
        // fetch time is left out.
        var failed = value.Sources.Where(s => s.FetchedAt is not null).ToList();
        // The offline line shows only when every source with data came from the cache, and it
        // gives the oldest fetch time among them.
        OfflineText = failed.Count > 0 && failed.All(s => s.FromCache)
            ? "Couldn't refresh — data from " + failed.Min(s => s.FetchedAt!.Value).ToLocalTime().ToString("d MMM, HH:mm", CultureInfo.CurrentCulture) + "."
            : null;

        // A snapshot arriving in the background keeps the user on the current page, clamped if the
        // page no longer exists.
        ApplyFilter(keepPage: true);
    }

    /// <summary>
    /// Filters the whole loaded set, then splits it into pages.
    /// <param name="keepPage">Re-filters keep the page.</param>
    /// </summary>
    private void ApplyFilter(bool keepPage = false)
    {
        var entries = (IEnumerable<CatalogEntry>)_snapshot.Entries;

        entries = KindFilter switch
        {
            "plugin" => entries.Where(e => e.Kind == CatalogItemKind.Plugin),
            "mcp" => entries.Where(e => e.Kind == CatalogItemKind.McpServer),
            "skill" => entries.Where(e => e.Kind == CatalogItemKind.Skill),
            _ => entries,
        };

        if (_harness != "all")
        {
            entries = entries.Where(e => e.Harnesses.Contains(_harness));
        }
        if (OfficialOnly)
        {
            entries = entries.Where(e => e.IsOfficial);
        }
        if (!ShowInstalled)
        {
            entries = entries.Where(e => !e.IsInstalled);
        }
        if (_search.Length > 0)
        {
            entries = entries.Where(e => e.Name.Contains(_search, StringComparison.OrdinalIgnoreCase)
                || (e.Description?.Contains(_search, StringComparison.OrdinalIgnoreCase) ?? false)
                || (e.MarketplaceName?.Contains(_search, StringComparison.OrdinalIgnoreCase) ?? false)
                || (e.PluginId?.Contains(_search, StringComparison.OrdinalIgnoreCase) ?? false));
        }

        var filtered = entries.ToList();
        // Unavailable entries are removed after every other filter, so the count reflects how many
        // matching entries were hidden. That count feeds the "Show unavailable" hint.
        _hiddenUnavailable = ShowUnavailable ? 0 : filtered.RemoveAll(e => e.InstallMode == CatalogInstallMode.None && !e.IsInstalled);

        // Without name sorting, the service's own order is kept; that order serves as the
        // popularity sort.
        if (SortByName)
        {
            filtered.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name));
        }

        // The open card stays only while its entry is still in the filtered set.
        if (_selectedEntry is { } selected)
        {
            // Entries are matched by Key because a new snapshot holds new objects for the same
            // items. A null result closes the card.
            SelectEntry(filtered.FirstOrDefault(e => e.Key == selected.Key));
        }

        _matches = filtered;
        // Ceiling division: for example, 101 matches give (101 + 49) / 50 = 3 pages, and 0 matches
        // give 0 pages.
        _pageCount = (filtered.Count + PageSize - 1) / PageSize;
        var previousPage = _pageIndex;
        // A re-filter with keepPage clamps the index into the range 0 to pageCount − 1, falling
        // back to 0 when there are no pages. Any other filter change starts again at the first
        // page.
        _pageIndex = keepPage
            ? Math.Clamp(_pageIndex, 0, Math.Max(0, _pageCount - 1))
            : 0;
        // The page scrolls to the top only when the page actually changed, so a background refresh
        // does not move the view.
        ShowPage(scrollToTop: !keepPage || _pageIndex != previousPage);

        // The total is of the filtered entries, not of rows in view.
        CountLabel = filtered.Count == 1 ? "1 item" : $"{Number(filtered.Count)} items";
        UpdateNoMatches();
    }

    /// <summary>
    /// Replaces the visible rows with one page of the filtered set: clear, then refill under
    /// <see cref="_replacingRows"/>, so the selection is neither disturbed nor fed back into itself,
    /// and then reselects the open card's row if it is on this page.
    /// </summary>
    private void ShowPage(bool scrollToTop)
    {
        // Clearing Rows makes the list control set SelectedRow to null. This flag stops that null
        // from closing the open card.
        _replacingRows = true;
        try
        {
            Rows.Clear();
            foreach (var entry in _matches.Skip(_pageIndex * PageSize).Take(PageSize))
            {
                Rows.Add(new CatalogRowViewModel(entry));
            }

            var selected = _selectedEntry;
            // The open card's row is reselected only if it lies on this page; otherwise nothing is
            // selected but the card stays open.
            SelectedRow = selected is not null
                ? Rows.FirstOrDefault(r => r.Entry.Key == selected.Key)
                : null;
        }
        finally
        {
            _replacingRows = false;
        }

        // First and last are 1-based. For example, page index 2 with 120 matches gives first 101
        // and last 120, shown as "101–120 of 120".
        var first = _pageIndex * PageSize + 1;
        var last = Math.Min(_matches.Count, first + PageSize - 1);
        RangeLabel = _matches.Count == 0
            ? string.Empty
            : first == last
                ? Number(first) + " of " + Number(_matches.Count)
                : Number(first) + "–" + Number(last) + " of " + Number(_matches.Count);
        PageLabel = _pageCount == 0 ? string.Empty : $"{_pageIndex + 1} / {_pageCount}";
        HasPages = _pageCount > 1;
        // The command enablement depends on _pageIndex and _pageCount, which are plain fields, so
        // nothing else would raise the change.
        NextPageCommand.NotifyCanExecuteChanged();
        PreviousPageCommand.NotifyCanExecuteChanged();

        if (scrollToTop)
        {
            ScrollToTopRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Says the page is a dead end when the catalog loaded but nothing is visible.</summary>
    private void UpdateNoMatches()
    {
        // Requires HasLoaded so the empty state does not show before the first load finishes. It
        // also needs a non-empty snapshot, so a catalog that is empty is not reported as "nothing
        // matches".
        HasNoMatches = HasLoaded && _snapshot.Entries.Count > 0 && _matches.Count == 0;
        NoMatchesText = _hiddenUnavailable > 0
            ? "Nothing installable matches — " + Number(_hiddenUnavailable) + " more with “Show unavailable”."
            : "Nothing matches";
    }

    /// <summary>
    /// Thousands separators, formatted with the invariant culture.
    /// </summary>
    private static string Number(int value) => value.ToString("N0", CultureInfo.InvariantCulture);

    // ===== Installing =====

    /// <summary>
    /// Raised after an install or removal changed what is installed, so the shell can refresh its
    /// indicator.
    /// </summary>
    public event EventHandler? InstalledStateChanged;

    public IToastService? Toasts { get; set; }

    /// <summary>The install and remove actions share the one working flag so none runs twice at once.</summary>
    private bool CanAct() => !IsWorking;

    [RelayCommand(CanExecute = nameof(CanAct))]
    private async Task InstallAsync()
    {
        // Installing only makes sense from a card for an entry that can be installed. The selected
        // row is the card's source; reaching here without one is a stale binding, not a plan.
        if (Card is not { } card || card.SelectedTarget is not { } target || _scopeFactory is null)
        {
            return;
        }
        var entry = card.Entry;

        using var scope = _scopeFactory.CreateScope();
        var cli = scope.ServiceProvider.GetService<IAgentCatalogCli>();
        var confirm = scope.ServiceProvider.GetService<IConfirmDialogService>();
        if (cli is null || confirm is null)
        {
            return;
        }

        // A loose skill is not a marketplace entry, so it does not go through the catalog CLI.
        if (entry.InstallMode == CatalogInstallMode.CopySkill)
        {
            await InstallSkillAsync(scope.ServiceProvider, confirm, card, target);
            return;
        }

        // Whether the skills marketplace still has to be added for this target.
        var marketplaceMissing = entry.InstallMode == CatalogInstallMode.ClaudePluginOnly
            && cli.ReadClaudeMarketplaces(target.ConfigDir).All(m => m.Name != "anthropic-agent-skills");
        var plan = CatalogInstallPlanner.Install(entry, target, null, marketplaceMissing);
        if (plan.Blocker is { } blocker)
        {
            await ShowErrorAsync("Can't install " + entry.Name, blocker);
            return;
        }
        // A mutable copy, so the install can be repeated in the main checkout below.
        var steps = plan.Steps.ToList();

        // Claude's --scope local is checkout-local, so under the Git-repositories layout an entry
        // installed there is seen only by this workspace. When the main checkout is known, the
        // same install also runs there: each claude run writes its choice under its own working
        // directory.
        LocalCarryStatus? carry = null;
        // Every condition must hold: a Claude plugin, local scope, a workspace directory, a known
        // repository, a layout where local settings are not shared, and an available carry
        // service.
        if (entry.InstallMode == CatalogInstallMode.ClaudePlugin
            && target.Scope == "local"
            && target.WorkingDirectory is { } installingWorkspace
            && _repositoryId is { } repositoryId
            && GitLayout.ClaudeRootsFor(installingWorkspace) is { LocalSettingsShared: false }
            && scope.ServiceProvider.GetService<ILocalScopeCarryService>() is { } planCarry)
        {
            carry = await planCarry.GetStatusAsync(repositoryId, installingWorkspace, false);
            // The main checkout is added only when its location is certain and differs from the
            // workspace. Full paths are compared with the skills path comparer, so a path with
            // different spelling but the same location is not run twice.
            if (carry is { MainCheckoutCertain: true, MainCheckoutPath: { } installingMainCheckout }
                && !SkillPaths.Comparer.Equals(
                    Path.GetFullPath(installingMainCheckout),
                    Path.GetFullPath(installingWorkspace)))
            {
                // This copies the first step only. The run loop below repeats it with the main
                // checkout as the working directory.
                steps.Add(steps[0] with
                {
                    WorkingDirectory = installingMainCheckout,
                    DisplayCommand = steps[0].DisplayCommand + "    # in the main checkout",
                });
            }
        }

        var risks = InstallFacts(card, target, carry).ToList();

        // An MCP server is checked by name before the confirmation: the same name at the same
        // scope blocks the install, the same name elsewhere is stated.
        string? mcpName = null;
        if (entry.InstallMode == CatalogInstallMode.McpServer)
        {
            // A null name from the parser skips the preflight check and the post-install check
            // below.
            mcpName = McpInstallCommandParser.Parse(entry.McpCommandLine!)?.Name;
            var preflight = await McpPreflightAsync(scope.ServiceProvider, mcpName, target);
            if (preflight.Blocker is { } blocked)
            {
                await ShowErrorAsync("Can't install " + entry.Name, blocked);
                return;
            }
            risks.AddRange(preflight.Warnings);
        }

        var confirmation = await confirm.ConfirmCatalogActionAsync(
            new CatalogConfirmPrompt(
                WindowTitle: "Install",
                Heading: "Install " + entry.Name + "?",
                ConfirmLabel: "Install",
                Identity: entry.Name,
                Message: "Into: " + target.Label + ". " + card.SeenByText + ".",
                Facts: risks,
                Command: string.Join("\n", steps.Select(s => s.DisplayCommand))));
        if (!confirmation.Confirmed)
        {
            return;
        }

        IsWorking = true;
        try
        {
            foreach (var step in steps)
            {
                // Steps run in order, and the first failure or decline stops the rest. Steps that
                // already ran are not undone.
                var result = await RunWithAcceptedCommandAsync(cli, confirm, step, entry);

                // Declining the second confirmation is not a failure.
                if (result is null)
                {
                    return;
                }
                if (!result.Succeeded)
                {
                    await ShowErrorAsync("Couldn't install " + entry.Name, Failure(result));
                    return;
                }
            }

            // Every command reported success, but the configuration is read for the server name
            // before anything below records it.
            if (mcpName is { } added)
            {
                // A null lookup, meaning the configuration could not be read, also counts as not
                // found here. The page still refreshes so it shows the real state.
                if (await FindMcpAsync(scope.ServiceProvider, added, target) is not { Found: true })
                {
                    await ShowErrorAsync("Couldn't confirm " + entry.Name,
                        $"The command finished, but no server named {added} is in the configuration it was added to. Check it with: {target.Harness} mcp list");
                    await AfterChangeAsync(scope.ServiceProvider);
                    return;
                }
                if (scope.ServiceProvider.GetService<ISkillCatalogService>() is { } catalogService)
                {
                    // The scope matches the rule used by RemoveMcpAsync to find this record: null
                    // for Codex, and otherwise the target scope or "user" by default. The two
                    // rules must stay the same.
                    catalogService.RecordMcpInstall(new CatalogInstallRecord(
                        Guid.NewGuid().ToString("N"),
                        "mcp",
                        added,
                        target.Harness,
                        "anthropic-directory",
                        entry.Key,
                        null,
                        null,
                        target.WorkingDirectory ?? "",
                        target.Harness == "codex" ? null : target.Scope ?? "user",
                        target.ConfigDir,
                        DateTimeOffset.UtcNow,
                        null));
                }
            }
            Toasts?.Show("Installed " + entry.Name + ".");
            await AfterChangeAsync(scope.ServiceProvider);

            // Offer to carry the choice into new workspaces only when the main checkout got it and
            // it is not carried yet.
            if (carry is { LocalReaches: false, MainCheckoutCertain: true }
                && _repositoryId is { } offeredFor)
            {
                await OfferCarryAsync(scope.ServiceProvider, confirm, offeredFor);
            }
        }
        finally
        {
            IsWorking = false;
        }
    }

    private async Task InstallSkillAsync(
        IServiceProvider services, IConfirmDialogService confirm,
        CatalogCardViewModel card, CatalogTargetOption target)
    {
        var entry = card.Entry;
        if (services.GetService<IStandaloneSkillInstaller>() is not { } installer
            || target.SkillsRoot is null)
        {
            return;
        }

        IsWorking = true;
        try
        {
            // The prepared copy is discarded on each early exit below, before Commit.
            var (prepared, preflightError) = await installer.PrepareAsync(entry);
            if (prepared is null)
            {
                await ShowErrorAsync("Couldn't get " + entry.Name, preflightError ?? "The skill couldn't be prepared.");
                return;
            }
            // A license that does not allow copying stops here.
            if (!prepared.License.CanCopy)
            {
                installer.Discard(prepared);
                await ShowErrorAsync("Zensavex doesn't copy " + entry.Name,
                    prepared.License.Reason);
                return;
            }
            var risks = new List<ConfirmFact>
            {
                new(NavTone.Grey, LucideIconKind.Scale,
                    "License: " + (prepared.License.Spdx ?? prepared.License.Kind.ToString())
                    + " — " + prepared.License.Reason),
                new(NavTone.Blue, LucideIconKind.FileStack, prepared.Files == 1 ? "1 file." : $"{prepared.Files} files."),
            };
            if (prepared.Executables.Count > 0)
            {
                risks.Add(new ConfirmFact(NavTone.Amber, LucideIconKind.TriangleAlert,
                    $"Contains {prepared.Executables.Count} script(s) the agent can run on your computer: "
                    + string.Join(", ", prepared.Executables.Take(5)) + "."));
            }
            // OpenCode scans .claude/skills and .agents/skills both; installing into either folder
            // while the other already holds the same name leaves the agent one skill richer.
            if (OtherSkillsRoot(root: target.SkillsRoot) is { } sibling
                && Directory.Exists(Path.Combine(sibling, prepared.Name)))
            {
                risks.Add(new ConfirmFact(NavTone.Amber, LucideIconKind.Copy,
                    $"A skill named {prepared.Name} is also in {sibling} — OpenCode reads both folders and sees it twice."));
            }
            if (entry.ShelfNote is { } shelfNote)
            {
                risks.Add(new ConfirmFact(NavTone.Blue, LucideIconKind.Info, shelfNote));
            }
            risks.Add(new ConfirmFact(NavTone.Grey, LucideIconKind.GitCommitHorizontal,
                $"Source: {entry.RepositoryUrl}/{entry.RepositoryPath} @ {entry.Commit?[..7]}"));

            var confirmed = await confirm.ConfirmCatalogActionAsync(
                new CatalogConfirmPrompt(
                    WindowTitle: "Install skill",
                    Heading: "Install " + entry.Name + "?",
                    ConfirmLabel: "Install skill",
                    Identity: entry.Name,
                    Message: "Into: " + target.Label + ". " + card.SeenByText + ".",
                    Facts: risks,
                    Command: "copy " + entry.RepositoryPath + " → " + Path.Combine(target.SkillsRoot, prepared.Name)));
            if (!confirmed.Confirmed)
            {
                installer.Discard(prepared);
                return;
            }

            // Commit returns an error text, or null on success.
            var error = installer.Commit(prepared, target.SkillsRoot, target.Harness, target.ConfigDir);
            if (error is not null)
            {
                await ShowErrorAsync("Couldn't install " + entry.Name, error);
                return;
            }
            Toasts?.Show("Installed " + entry.Name + ".");
            await AfterChangeAsync(services);
        }
        finally
        {
            IsWorking = false;
        }
    }

    /// <summary>
    /// The parent folder's other agent directory: OpenCode scans <c>.claude/skills</c> and
    /// <c>.agents/skills</c> both, so a skill in one shows up again from the other.
    /// </summary>
    private static string? OtherSkillsRoot(string root)
    {
        // The root is expected to be .../<agent dir>/skills. Two GetDirectoryName calls reach the
        // folder that holds the agent directory, and the middle folder name picks its sibling.
        var parent = Path.GetDirectoryName(Path.GetDirectoryName(root));
        return parent is null ? null : Path.GetFileName(Path.GetDirectoryName(root)) switch
        {
            ".claude" => Path.Combine(parent, ".agents", "skills"),
            ".agents" => Path.Combine(parent, ".claude", "skills"),
            _ => null,
        };
    }

    [RelayCommand(CanExecute = nameof(CanAct))]
    private async Task RemoveAsync()
    {
        if (Card is not { } card || card.SelectedTarget is not { } target || _scopeFactory is null)
        {
            return;
        }
        var entry = card.Entry;
        if (entry.InstallMode == CatalogInstallMode.CopySkill)
        {
            await RemoveSkillAsync(entry, target);
            return;
        }
        // A server Zensavex added from the catalog removes with the command that added it; the
        // marketplace flow below is only for catalog entries.
        if (entry.Kind == CatalogItemKind.McpServer)
        {
            await RemoveMcpAsync(entry, target);
            return;
        }
        using var scope = _scopeFactory.CreateScope();
        var cli = scope.ServiceProvider.GetService<IAgentCatalogCli>();
        var confirm = scope.ServiceProvider.GetService<IConfirmDialogService>();
        if (cli is null || confirm is null)
        {
            return;
        }

        // This first plan uses keep-data set to true and is used only for the blocker check and
        // the shown command. The plan that runs is built again after the checkbox answer.
        var plan = CatalogInstallPlanner.Uninstall(entry, target, true);
        if (plan.Blocker is { } blocker)
        {
            await ShowErrorAsync("Can't remove " + entry.Name, blocker);
            return;
        }
        var confirmation = await confirm.ConfirmCatalogActionAsync(
            new CatalogConfirmPrompt(
                WindowTitle: "Remove plugin",
                Heading: "Remove " + entry.Name + "?",
                ConfirmLabel: "Remove plugin",
                Identity: entry.Name,
                Message: "From: " + target.Label + ".",
                Facts: Array.Empty<ConfirmFact>(),
                Command: plan.DisplayCommand,
                Destructive: true,
                CheckboxLabel: target.Harness == "claude" ? "Also delete the data it saved" : null));
        if (!confirmation.Confirmed)
        {
            return;
        }
        // A ticked "delete data" box means keep-data is false.
        var finalPlan = CatalogInstallPlanner.Uninstall(entry, target, !confirmation.Checked);

        IsWorking = true;
        try
        {
            foreach (var step in finalPlan.Steps)
            {
                var result = await cli.RunStepAsync(step);
                if (!result.Succeeded)
                {
                    await ShowErrorAsync("Couldn't remove " + entry.Name, Failure(result));
                    return;
                }
            }
            Toasts?.Show("Removed " + entry.Name + ".");
            await AfterChangeAsync(scope.ServiceProvider);
        }
        finally
        {
            IsWorking = false;
        }
    }

    /// <summary>
    /// Removes an MCP server the catalog added, with the command that added it. Only a server Zensavex
    /// has a record of is removed: the point of adding through Zensavex is to know what was run, and a
    /// command line with no record says nothing about what was actually configured.
    /// </summary>
    private async Task RemoveMcpAsync(CatalogEntry entry, CatalogTargetOption target)
    {
        using var scope = _scopeFactory!.CreateScope();
        var services = scope.ServiceProvider;
        if (services.GetService<ISkillCatalogService>() is not { } catalog
            || services.GetService<IAgentCatalogCli>() is not { } cli
            || services.GetService<IConfirmDialogService>() is not { } confirm)
        {
            return;
        }

        var records = catalog.McpInstallsOf(entry);
        // The preferred record is one matching this harness, scope, config directory and workspace
        // exactly. When Zensavex added the server only once, that single record is used regardless of
        // the target.
        if ((records.FirstOrDefault(r =>
            r.Harness == target.Harness
            && r.Scope == (target.Harness == "codex" ? null : target.Scope ?? "user")
            && string.Equals(r.ConfigDir, target.ConfigDir, StringComparison.Ordinal)
            && string.Equals(r.TargetPath, target.WorkingDirectory ?? "", StringComparison.Ordinal))
            ?? (records.Count == 1 ? records[0] : null)) is not { } record)
        {
            await ShowErrorAsync("Can't remove " + entry.Name,
                records.Count == 0
                    ? "Zensavex removes only MCP servers it added from the catalog."
                    : $"Zensavex didn't add it to {target.Label}.");
            return;
        }

        var step = CatalogInstallPlanner.UninstallMcp(record);
        var confirmation = await confirm.ConfirmCatalogActionAsync(
            new CatalogConfirmPrompt(
                WindowTitle: "Remove MCP server",
                Heading: "Remove " + entry.Name + "?",
                ConfirmLabel: "Remove server",
                Identity: entry.Name,
                Message: record.Harness == "codex"
                    ? "From Codex."
                    : $"From Claude Code ({record.Scope} scope{(record.TargetPath.Length > 0 ? ", " + record.TargetPath : "")}).",
                Facts: Array.Empty<ConfirmFact>(),
                Command: step.DisplayCommand,
                Destructive: true));
        if (!confirmation.Confirmed)
        {
            return;
        }

        IsWorking = true;
        try
        {
            // The step's result is not checked here; the configuration reread below decides the
            // outcome.
            var result = await cli.RunStepAsync(step);

            // Exit status is not proof where a command can print its rejection and exit 0;
            // configuration that can no longer be read decides nothing.
            var remains = await FindMcpAsync(services,
                record.Name,
                new CatalogTargetOption("", "", record.Harness, record.ConfigDir,
                    record.Scope, record.TargetPath.Length > 0 ? record.TargetPath : null, "", null, null));
            // A lookup that cannot be read (null) counts as removed, and the record is forgotten.
            if (remains is { Found: true })
            {
                await ShowErrorAsync("Couldn't remove " + entry.Name,
                    result.Succeeded
                        ? $"The command finished, but {record.Name} is still configured."
                        : Failure(result));
                return;
            }

            catalog.ForgetInstall(record.Id);
            Toasts?.Show("Removed " + entry.Name + ".");
            await AfterChangeAsync(services);
        }
        finally
        {
            IsWorking = false;
        }
    }

    /// <summary>
    /// Checks the server name against the target's configuration before installing: the same name
    /// at the same scope blocks, the same name elsewhere and unreadable files are warnings.
    /// </summary>
    private static async Task<(string? Blocker, IReadOnlyList<ConfirmFact> Warnings)> McpPreflightAsync(
        IServiceProvider services, string? name, CatalogTargetOption target)
    {
        if (name is null)
        {
            return (null, Array.Empty<ConfirmFact>());
        }
        var lookup = await FindMcpAsync(services, name, target);
        if (lookup is null)
        {
            return (null, Array.Empty<ConfirmFact>());
        }
        if (lookup.Value.Found)
        {
            return ($"A server named {name} is already configured there ({lookup.Value.SameScopeSource}). Nothing was changed.",
                Array.Empty<ConfirmFact>());
        }
        var warnings = new List<ConfirmFact>();
        foreach (var elsewhere in lookup.Value.Elsewhere)
        {
            warnings.Add(new ConfirmFact(NavTone.Blue, LucideIconKind.Layers,
                $"A server named {name} is also configured at {elsewhere.Scope.ToString().ToLowerInvariant()} scope ({Path.GetFileName(elsewhere.SourceFile)}) — Claude uses one of them: local beats project beats user."));
        }
        foreach (var failure in lookup.Value.Failures)
        {
            warnings.Add(new ConfirmFact(NavTone.Amber, LucideIconKind.TriangleAlert,
                $"Couldn't read {failure.SourceFile} to check for a server named {name}."));
        }
        return (null, warnings);
    }

    /// <summary>
    /// Whether the target's configuration already holds a server by this name: the same harness and
    /// Claude scope (Codex definitions are global on a machine, so every Codex target is "user"),
    /// every file the same harness contributes there. Exact match — <c>mcp get</c> and
    /// <c>mcp remove</c> match names exactly, so a case or trim difference decides nothing.
    /// <c>null</c> means the configuration could not be read; the caller warns and lets the real
    /// command produce the system's own answer.
    /// </summary>
    private readonly record struct McpLookup(bool Found, string? SameScopeSource,
        IReadOnlyList<McpServerInfo> Elsewhere, IReadOnlyList<McpSourceFailure> Failures);

    private static async Task<McpLookup?> FindMcpAsync(IServiceProvider services,
        string name, CatalogTargetOption target)
    {
        if (services.GetService<IMcpConfigReader>() is not { } reader)
        {
            return null;
        }
        var claude = new McpClaudeTarget(target.ConfigDir, null);
        McpConfigSnapshot snapshot;
        try
        {
            // A broken configuration is not a reason to suppress the confirmation — the real
            // command will decide.
            snapshot = target.WorkingDirectory is { } workingDirectory
                ? await reader.ReadWorkspaceAsync(workingDirectory, claude)
                : await reader.ReadMachineAsync([claude]);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }
        // Any scope other than local or project, including none, means user. Codex is always user.
        var scope = target.Harness == "codex"
            ? McpScope.User
            : target.Scope switch { "local" => McpScope.Local, "project" => McpScope.Project, _ => McpScope.User };
        var sameHarness = snapshot.Servers
            .Where(s => s.HarnessKind == target.Harness
                && string.Equals(s.Name, name, StringComparison.Ordinal)
                && s.Scope is McpScope.User or McpScope.Local or McpScope.Project)
            .ToList();
        var sameScope = sameHarness.FirstOrDefault(s => s.Scope == scope);
        return new McpLookup(
            sameScope is not null,
            sameScope?.SourceFile,
            sameHarness.Where(s => s.Scope != scope).ToList(),
            snapshot.Failures.Where(f => f.HarnessKind == target.Harness).ToList());
    }

    private async Task RemoveSkillAsync(CatalogEntry entry, CatalogTargetOption target)
    {
        using var scope = _scopeFactory!.CreateScope();
        var services = scope.ServiceProvider;
        if (services.GetService<IStandaloneSkillInstaller>() is not { } installer
            || services.GetService<IConfirmDialogService>() is not { } confirm)
        {
            return;
        }

        var records = installer.InstallsOf(entry);
        // The currently selected target normally names the one to remove; one installation on
        // the machine otherwise needs no question.
        var record = records.FirstOrDefault(r => target.SkillsRoot is not null
            && string.Equals(Path.GetDirectoryName(r.TargetPath), Path.TrimEndingDirectorySeparator(target.SkillsRoot!), StringComparison.Ordinal))
            ?? (records.Count == 1 ? records[0] : null);
        if (record is null)
        {
            var rest = records.Count == 0
                ? "Zensavex removes only skills it installed itself."
                : $"Zensavex didn't install it in {target.Label}. Pick where it is installed: {string.Join(", ", records.Select(r => r.TargetPath))}.";
            await ShowErrorAsync("Can't remove " + entry.Name, rest);
            return;
        }

        var confirmation = await confirm.ConfirmCatalogActionAsync(
            new CatalogConfirmPrompt(
                WindowTitle: "Remove skill",
                Heading: $"Move {entry.Name} to the {FileManagerLabels.TrashName}?",
                ConfirmLabel: "Move to " + FileManagerLabels.TrashName,
                Identity: entry.Name,
                Message: "Zensavex installed it in " + record.TargetPath + ".",
                Facts: Array.Empty<ConfirmFact>(),
                Command: null,
                Destructive: true,
                FooterNote: "You can put it back from the " + FileManagerLabels.TrashName + "."));
        if (!confirmation.Confirmed)
        {
            return;
        }
        IsWorking = true;
        try
        {
            var error = await installer.UninstallAsync(record);
            if (error is not null)
            {
                await ShowErrorAsync("Couldn't remove " + entry.Name, error);
                return;
            }
            Toasts?.Show($"Moved {entry.Name} to the {FileManagerLabels.TrashName}.");
            await AfterChangeAsync(services);
        }
        finally
        {
            IsWorking = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanAct))]
    private async Task AddOfficialMarketplaceAsync()
    {
        if (_scopeFactory is null)
        {
            return;
        }
        using var scope = _scopeFactory.CreateScope();
        var cli = scope.ServiceProvider.GetService<IAgentCatalogCli>();
        var confirm = scope.ServiceProvider.GetService<IConfirmDialogService>();
        if (cli is null || confirm is null)
        {
            return;
        }

        var step = CatalogInstallPlanner.AddOfficialMarketplace(null!);
        var confirmation = await confirm.ConfirmCatalogActionAsync(
            new CatalogConfirmPrompt(
                WindowTitle: "Add marketplace",
                Heading: "Add Anthropic's official plugin marketplace?",
                ConfirmLabel: "Add marketplace",
                Identity: "claude-plugins-official",
                Message: "Claude Code adds it on its first interactive start; this does the same now.",
                Facts: new[] { new ConfirmFact(NavTone.Blue, LucideIconKind.Store,
                    "A new plugin source: github.com/anthropics/claude-plugins-official.") },
                Command: step.DisplayCommand));
        if (!confirmation.Confirmed)
        {
            return;
        }
        IsWorking = true;
        try
        {
            var result = await cli.RunStepAsync(step);
            if (!result.Succeeded)
            {
                await ShowErrorAsync("Couldn't add the marketplace", Failure(result));
                return;
            }
            await AfterChangeAsync(scope.ServiceProvider);
        }
        finally
        {
            IsWorking = false;
        }
    }

    /// <summary>
    /// Runs a step, handling the one refusal Claude Code forces: a marketplace plugin that brings a
    /// command stops for consent. Zensavex shows that command; consent is a <c>--accept-command</c>
    /// whose value is the hash of exactly the text shown — so Zensavex cannot accept a command it did
    /// not show. Below 2.1.271 the flag does not exist and the attempt is refused locally. Returns
    /// <c>null</c> when the user declines the listed command.
    /// </summary>
    private async Task<CatalogCliStepResult?> RunWithAcceptedCommandAsync(
        IAgentCatalogCli cli, IConfirmDialogService confirm,
        CatalogCliStep step, CatalogEntry entry)
    {
        var result = await cli.RunStepAsync(step);
        // At most two consent rounds. A retry that asks for another command, or one that changes
        // the shown text, gets one more prompt before the last result is returned.
        for (var round = 0;
             round < 2 && !result.Succeeded
                && step.Harness == "claude"
                && ShownCommand.Find(result.StdOut) is { } shown;
             round++)
        {
            if (await cli.GetClaudeVersionAsync() is not { } version
                || version < CliVersion.ClaudeAcceptCommandMin)
            {
                return new CatalogCliStepResult(-1, "", "", Refused: true,
                    RefusalReason: entry.Name + " runs a setup command. Update Claude Code to 2.1.271 or newer to install it from Zensavex.");
            }
            var reveal = await confirm.ConfirmCatalogActionAsync(
                new CatalogConfirmPrompt(
                    WindowTitle: "Plugin command",
                    Heading: "Let " + entry.Name + " run this command?",
                    ConfirmLabel: "Run and install",
                    Identity: entry.Name,
                    Message: "The marketplace asks Claude Code to run this to install the plugin.",
                    Facts: new[] { new ConfirmFact(NavTone.Red, LucideIconKind.Terminal,
                        "It runs on your computer with your permissions.") },
                    Command: shown.Text));
            if (!reveal.Confirmed)
            {
                return null;
            }
            var arguments = step.Arguments.ToList();
            var index = arguments.IndexOf("--accept-command");
            // A hash from an earlier round is replaced rather than passed twice.
            if (index >= 0)
            {
                arguments.RemoveRange(index, 2);
            }
            arguments.Add("--accept-command");
            arguments.Add(shown.Sha256);
            // The original step is left unchanged, so each round starts from its arguments.
            result = await cli.RunStepAsync(step with { Arguments = arguments });
        }
        return result;
    }

    /// <summary>
    /// Offers to carry a choice that only existed in the main checkout into future workspaces, by
    /// extending the repository's .worktreeinclude.
    /// </summary>
    private async Task OfferCarryAsync(IServiceProvider services, IConfirmDialogService confirm, Guid repositoryId)
    {
        string? error;
        var settings = services.GetService<ISettingsService>();
        var dontAskKey = $"skillCatalog.worktreeIncludeOffer.{repositoryId:N}";
        // A missing settings service means the offer is always made and "don't ask again" cannot
        // be stored.
        if (settings is not null
            && !await settings.GetBoolAsync(dontAskKey, defaultValue: true))
        {
            return;
        }
        var choice = await confirm.ConfirmCatalogActionAsync(
            new CatalogConfirmPrompt(
                WindowTitle: "Carry local choices",
                Heading: "Carry your local choices into new workspaces?",
                ConfirmLabel: "Add to .worktreeinclude",
                Identity: ".claude/settings.local.json",
                Message: "In this repository's layout Claude keeps local choices per workspace. "
                    + "Zensavex made the choice in the main checkout too; listing the file in its "
                    + ".worktreeinclude copies it into every new workspace.",
                Facts: new[] { new ConfirmFact(NavTone.Amber, LucideIconKind.FileDiff,
                    "A new .worktreeinclude is an untracked file in the main checkout — commit it or ignore it. "
                    + "It keeps carrying .env files.") },
                Command: null,
                CheckboxLabel: "Don't ask again for this repository"));
        // The "don't ask again" choice is saved even when the user declines the offer.
        if (choice.Checked && settings is not null)
        {
            await settings.SetBoolAsync(dontAskKey, false);
        }
        if (!choice.Confirmed)
        {
            return;
        }
        if (services.GetService<ILocalScopeCarryService>() is { } carryService
            && (error = await carryService.CarryLocalSettingsAsync(repositoryId)) is not null)
        {
            await ShowErrorAsync("Couldn't update .worktreeinclude", error);
        }
    }

    private static IReadOnlyList<ConfirmFact> InstallFacts(
        CatalogCardViewModel card, CatalogTargetOption target, LocalCarryStatus? carry)
    {
        var facts = new List<ConfirmFact>();
        foreach (var risk in card.Risks)
        {
            facts.Add(new ConfirmFact(NavTone.Amber, LucideIconKind.TriangleAlert, risk));
        }
        facts.Add(new ConfirmFact(NavTone.Blue, LucideIconKind.Package, card.CompositionText));
        if (card.Entry.RepositoryUrl is { } repository)
        {
            facts.Add(new ConfirmFact(NavTone.Grey, LucideIconKind.GitCommitHorizontal,
                card.Entry.Commit is { } commit
                    ? "Source: " + repository + " @ " + commit[..Math.Min(7, commit.Length)]
                    : "Source: " + repository));
        }
        if (target.Footnote is { } note)
        {
            facts.Add(new ConfirmFact(NavTone.Blue, LucideIconKind.Info, note));
        }
        if (card.Entry.ShelfNote is { } shelfNote)
        {
            facts.Add(new ConfirmFact(NavTone.Blue, LucideIconKind.Info, shelfNote));
        }
        if (carry is { MainCheckoutCertain: false })
        {
            facts.Add(new ConfirmFact(NavTone.Amber, LucideIconKind.TriangleAlert,
                "Couldn't tell which folder is the main checkout — only this workspace gets the plugin."));
        }
        return facts;
    }

    private async Task AfterChangeAsync(IServiceProvider services)
    {
        services.GetService<ISkillCatalogService>()?.InvalidateLists();
        InstalledStateChanged?.Invoke(this, EventArgs.Empty);
        // Reloading starts a new sequence, so any earlier load still in flight is dropped.
        await ActivateAsync();
    }

    private static string Failure(CatalogCliStepResult result)
    {
        if (result.Refused)
        {
            return result.RefusalReason ?? "Zensavex refused to run the command.";
        }
        // Stderr is preferred; stdout is the fallback when stderr is blank.
        var text = string.IsNullOrWhiteSpace(result.StdErr) ? result.StdOut : result.StdErr;
        text = text.Trim();
        // Long output keeps its last 600 characters, since the end usually holds the error.
        if (text.Length > 600)
        {
            text = "…" + text[^600..];
        }
        return text.Length == 0 ? $"The command exited with {result.ExitCode}." : text;
    }

    private async Task ShowErrorAsync(string title, string message)
    {
        try
        {
            // With no dialog service, or if the dialog fails, the message falls back to the page's
            // error line.
            using var scope = _scopeFactory!.CreateScope();
            if (scope.ServiceProvider.GetService<IDialogService>() is { } dialogs)
            {
                await dialogs.ShowDialogAsync(new ErrorDialogViewModel(title, message));
                return;
            }
            ErrorMessage = message;
        }
        catch (Exception)
        {
            ErrorMessage = message;
        }
    }

    /// <summary>Targets for the open entry (unresolved profiles are left out of Claude's list).</summary>
    internal IReadOnlyList<CatalogTargetOption> Targets() =>
        CatalogTargets.For(_selectedEntry, _claudeTargets, _workspacePath, _workspaceConfigDir);

    partial void OnSelectedRowChanged(CatalogRowViewModel? value)
    {
        // Changes caused by ShowPage rebuilding the rows are ignored; only the user's own
        // selection changes the card.
        if (_replacingRows)
        {
            return;
        }
        SelectEntry(value?.Entry);
    }

    /// <summary>
    /// The empty state is held back until the first load completes, so it is recomputed when that
    /// load finishes.
    /// </summary>
    partial void OnHasLoadedChanged(bool value) => UpdateNoMatches();

    partial void OnKindFilterChanged(string value) => ApplyFilter();

    partial void OnOfficialOnlyChanged(bool value) => ApplyFilter();

    partial void OnShowInstalledChanged(bool value) => ApplyFilter();

    partial void OnSortByNameChanged(bool value) => ApplyFilter();

    partial void OnShowUnavailableChanged(bool value) => ApplyFilter();
}
