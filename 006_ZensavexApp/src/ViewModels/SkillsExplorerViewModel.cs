using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zensavex.App.Services;
using Zensavex.App.Services.Skills;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Drives the skills explorer — three sections: skills found on disk, MCP servers configured across agents,
/// and the catalog. A search strip with scope and harness filters sits above a full-width list. One instance
/// per host: the global view and each repo-page tab. The selection drives the read + folder panels of
/// <see cref="SkillFolderViewModel"/>; every activation reloads the skills list and <see cref="RefreshCommand"/>
/// rescans the active section.
/// </summary>
public partial class SkillsExplorerViewModel : ViewModelBase
{
    private readonly IServiceScopeFactory? _scopeFactory;
    private int _loadSeq;
    private List<SkillRowViewModel> _allRows = [];
    private readonly Dictionary<Guid, string?> _mainCheckouts = [];
    private string? _fixedRootName;
    private string? _fixedRootPath;
    private Guid? _fixedRepositoryId;
    private bool _loadedOnce;

    /// <summary>The section currently shown — skills, MCP servers, or the catalog.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSkillsSection), nameof(IsMcpSection), nameof(IsCatalogSection), nameof(ShowScopeFilter))]
    private ExplorerSection section;

    /// <summary>The rows currently shown — the search-strip query applied to the scoped set.</summary>
    public ObservableCollection<SkillRowViewModel> Rows { get; } = [];

    /// <summary>The selected row — drives the read + folder panels.</summary>
    [ObservableProperty]
    private SkillRowViewModel? selectedSkill;

    /// <summary>The search-strip query, applied live as the user types.</summary>
    [ObservableProperty]
    private string searchText = string.Empty;

    /// <summary>Which scope filter the list is showing — "all", "machine", "project", or "plugin".</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAllScopes), nameof(IsMachineScope), nameof(IsProjectScope), nameof(IsPluginScope))]
    private string scopeFilter = "all";

    /// <summary>
    /// Which harness filter the list is showing — "all", "claude", "codex" or "opencode". Drives the Harness
    /// radio row and is passed on to the MCP and catalog sections together with the search text.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAllHarnesses), nameof(IsClaudeHarness), nameof(IsCodexHarness), nameof(IsOpenCodeHarness))]
    private string harnessFilter = "all";

    /// <summary>Whether the Harness radio row shows the Claude chip — Claude home dir present, or Claude enabled in Settings and installed.</summary>
    [ObservableProperty]
    private bool showClaudeChip = true;

    /// <summary>Whether the Harness radio row shows the Codex chip — Codex home dir present, or Codex enabled in Settings and installed.</summary>
    [ObservableProperty]
    private bool showCodexChip = true;

    /// <summary>Whether the Harness radio row shows the OpenCode chip — OpenCode home dir present, or OpenCode enabled in Settings and installed.</summary>
    [ObservableProperty]
    private bool showOpenCodeChip;

    /// <summary>Whether a scan is in flight — drives the inline spinner.</summary>
    [ObservableProperty]
    private bool isLoading;

    /// <summary>True when no skills were found — shows the empty state.</summary>
    [ObservableProperty]
    private bool hasNoSkills;

    /// <summary>True when skills were found but the search strip / filters hide them all — shows the no-match state.</summary>
    [ObservableProperty]
    private bool hasNoMatches;

    /// <summary>The line naming repositories whose project skills could not be scanned; null when there are none.</summary>
    [ObservableProperty]
    private string? unscannedReposText;

    /// <summary>True once the explorer is pinned to one worktree.</summary>
    [ObservableProperty]
    private bool isScopedToRepo;

    /// <summary>The whole-panel never-matches line, e.g. «No skills match “zzz”» — rebuilt with the list.</summary>
    [ObservableProperty]
    private string noMatchesText = string.Empty;

    /// <summary>The split-pane list header count, e.g. "9 skills" — rebuilt with the list.</summary>
    [ObservableProperty]
    private string countLabel = string.Empty;

    /// <summary>Whether a delete is in flight — disables the action bar's Delete button meanwhile.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
    private bool isDeleting;

    public SkillsExplorerViewModel()
    {
        Mcp = new McpServersViewModel();
        Folder = new SkillFolderViewModel(null);
        Catalog = new SkillCatalogViewModel();
    }

    public SkillsExplorerViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
        Mcp = new McpServersViewModel(scopeFactory);
        Folder = new SkillFolderViewModel(scopeFactory);
        Catalog = new SkillCatalogViewModel(scopeFactory);
        // An install or an uninstall in the catalog changes what is on disk: reload the skills list, and the
        // MCP list once it has loaded, so the change shows up without a manual refresh.
        Catalog.InstalledStateChanged += (_, _) =>
        {
            // Fire-and-forget: failures surface through each list's own error state, not this
            // handler.
            _ = LoadAsync();
            // An MCP list never opened stays unloaded; it loads lazily when its section is first
            // shown.
            if (Mcp.HasLoaded) _ = Mcp.LoadAsync();
        };
    }

    /// <summary>The catalog section — activated on first selection of its tab.</summary>
    public SkillCatalogViewModel Catalog { get; }

    /// <summary>
    /// The host window's toast center, set by the view. Setting it also forwards it to <see cref="Catalog"/>.
    /// </summary>
    public IToastService? ToastHost { get => Toasts; set { Toasts = value; Catalog.Toasts = value; } }

    /// <summary>The read + folder panels — bound by the split body, driven by the selection.</summary>
    public SkillFolderViewModel Folder { get; }

    /// <summary>The MCP servers section.</summary>
    public McpServersViewModel Mcp { get; }

    public bool IsSkillsSection
    {
        get => Section == ExplorerSection.Skills;
        set { if (value) Section = ExplorerSection.Skills; }
    }

    public bool IsMcpSection
    {
        get => Section == ExplorerSection.McpServers;
        set { if (value) Section = ExplorerSection.McpServers; }
    }

    public bool IsCatalogSection
    {
        get => Section == ExplorerSection.Catalog;
        set { if (value) Section = ExplorerSection.Catalog; }
    }

    /// <summary>The Scope strip hides on a repo page — the tab means one repo, so the axis is moot; the harness row stays.</summary>
    public bool ShowScopeFilter => !IsScopedToRepo && Section == ExplorerSection.Skills;

    /// <summary>The host window's toast center, set by the view. Null (design-time) skips the toasts.</summary>
    public IToastService? Toasts { get; set; }

    public bool IsAllScopes
    {
        get => ScopeFilter == "all";
        set { if (value) ScopeFilter = "all"; }
    }
    public bool IsMachineScope
    {
        get => ScopeFilter == "machine";
        set { if (value) ScopeFilter = "machine"; }
    }
    public bool IsProjectScope
    {
        get => ScopeFilter == "project";
        set { if (value) ScopeFilter = "project"; }
    }
    public bool IsPluginScope
    {
        get => ScopeFilter == "plugin";
        set { if (value) ScopeFilter = "plugin"; }
    }

    public bool IsAllHarnesses
    {
        get => HarnessFilter == "all";
        set { if (value) HarnessFilter = "all"; }
    }
    public bool IsClaudeHarness
    {
        get => HarnessFilter == "claude";
        set { if (value) HarnessFilter = "claude"; }
    }
    public bool IsCodexHarness
    {
        get => HarnessFilter == "codex";
        set { if (value) HarnessFilter = "codex"; }
    }

    public bool IsOpenCodeHarness
    {
        get => HarnessFilter == "opencode";
        set { if (value) HarnessFilter = "opencode"; }
    }

    /// <summary>
    /// Pins the explorer to one worktree instead of every checkout of every repository (the global view).
    /// The MCP and catalog sections follow the same workspace.
    /// </summary>
    public void SetFixedProjectRoot(string displayName, string rootPath, Guid? repositoryId = null)
    {
        // Ordinal path compare: a change in letter case alone counts as a new root and drops the
        // cached rows.
        var rootChanged = !string.Equals(_fixedRootPath, rootPath, StringComparison.Ordinal) || _fixedRepositoryId != repositoryId;
        _fixedRootName = displayName;
        _fixedRootPath = rootPath;
        _fixedRepositoryId = repositoryId;
        Mcp.SetWorkspace(rootPath);
        Catalog.SetWorkspace(rootPath, repositoryId);
        IsScopedToRepo = true;
        // A different root or repository drops the cached rows; re-selecting the same root keeps them.
        if (rootChanged)
        {
            // An in-flight load captured the previous root when it started: sequence it dead, or it would
            // land last and show the old checkout's rows under the new root.
            _loadSeq++;
            _allRows = [];
            Rows.Clear();
            SelectedSkill = null;
            _loadedOnce = false;
        }
    }

    /// <summary>
    /// Loads on activation — the skills list every time, plus the MCP servers or the catalog when that
    /// section is the active one.
    /// </summary>
    public Task ActivateAsync()
    {
        // Reopening the tab must pick up edits and installs made meanwhile. Drop the main-checkout lookups
        // too, so a retargeted main checkout is picked up.
        _mainCheckouts.Clear();
        // The skills list reloads on every activation, whatever section is active, so the section
        // badges and delete state stay current.
        return Section switch
        {
            ExplorerSection.McpServers => Task.WhenAll(LoadAsync(), Mcp.LoadAsync()),
            ExplorerSection.Catalog => Task.WhenAll(LoadAsync(), Catalog.ActivateAsync()),
            _ => LoadAsync()
        };
    }

    /// <summary>Rescans the active section — skills from disk, MCP servers from every agent profile, or the catalog pages.</summary>
    [RelayCommand]
    Task RefreshAsync() => Section switch
    {
        ExplorerSection.McpServers => Mcp.LoadAsync(),
        ExplorerSection.Catalog => Catalog.RefreshAsync(),
        _ => LoadAsync()
    };

    private async Task LoadAsync()
    {
        // No composition root to scan (XAML-previewer / test construction) — leave the list empty.
        if (_scopeFactory is null) return;

        // Each load takes a ticket; only the load holding the latest ticket may write rows, errors
        // or the spinner. SetFixedProjectRoot bumps it too, so an older load dies.
        var seq = ++_loadSeq;
        ErrorMessage = null;
        // The spinner shows only on an empty list; a reload over existing rows keeps them visible
        // without flashing the spinner.
        if (_allRows.Count == 0) IsLoading = true;
        try
        {
            string? unscanned = null;
            IReadOnlyList<SkillRepoRef> repos;
            if (_fixedRootPath is not null)
            {
                repos = [await WorkspaceRepoAsync(_fixedRootPath)];
            }
            else
            {
                (repos, unscanned) = await ScreenReposAsync();
            }
            SkillScanResult scan;
            // The scope is disposed once discovery finishes, so no scoped service outlives this
            // load.
            using (var scope = _scopeFactory.CreateScope()) // the discovery scanner is scoped — resolve it alongside its siblings
            {
                // Claude plugin bundles are attributed to the profile config dirs they install into.
                var profiles = await ClaudeProfilesAsync(scope.ServiceProvider);
                var discovery = scope.ServiceProvider.GetService<ISkillDiscoveryService>();
                scan = discovery is null
                    ? SkillScanResult.Empty
                    : await discovery.DiscoverAsync(repos, profiles);
            }
            // A newer load started while discovery ran; its result wins, so this one drops out
            // before touching the chips or rows.
            if (seq != _loadSeq) return;

            await UpdateHarnessChipsAsync(scan.HarnessesWithHomes);

            // Under a fixed root only the skills belonging to that worktree show; the global view hides
            // root-scoped sightings.
            var skills = _fixedRootPath is not null
                ? scan.Skills.Where(BelongsToWorkspace).ToList()
                : scan.Skills.Where(s => s.ScopedToRoot is null).ToList();

            // Checked again because the chip update awaited settings and a CLI probe, during which
            // another load may have started.
            if (seq != _loadSeq) return;
            UnscannedReposText = unscanned;
            _allRows = skills.Select(s => new SkillRowViewModel(s, _fixedRootPath)).ToList();
            _loadedOnce = true;
            ApplyFilter();
        }
        catch (Exception ex)
        {
            // A superseded load's failure is dropped, so it cannot overwrite the state of the load
            // that replaced it.
            if (seq == _loadSeq) ErrorMessage = ex.Message;
        }
        finally
        {
            // Only the latest load clears the spinner; an older one finishing early would hide it
            // while the newer scan still runs.
            if (seq == _loadSeq) IsLoading = false;
        }
    }

    /// <summary>
    /// The Harness radio row: a chip shows when its harness's home dir exists on disk, or when the harness is
    /// enabled in settings and its CLI is installed. The All chip always shows. A filter pointing at a
    /// just-hidden chip resets to All.
    /// </summary>
    private async Task UpdateHarnessChipsAsync(IReadOnlySet<string> homes)
    {
        var enabled = Zensavex.App.Services.EnabledHarnesses.All;
        var installed = InstalledHarnesses.Unknown;
        try
        {
            using var scope = _scopeFactory!.CreateScope();
            var settings = scope.ServiceProvider.GetService<ISettingsService>();
            if (settings is not null)
                enabled = await Zensavex.App.Services.HarnessAvailability.LoadAsync(settings);
            var cli = scope.ServiceProvider.GetService<AgentCliPresence>();
            if (cli is not null)
                installed = await Task.Run(cli.Probe);
        }
        catch (Exception)
        {
            // Chips keep the defaults (all enabled, install state unknown) when settings/presence are unreadable.
        }

        // A harness counts as available if its home dir was seen by the scan, even when disabled
        // in settings or its CLI is missing.
        bool Available(string kind)
            => homes.Contains(kind) || (enabled.IsEnabled(kind) && installed.StateOf(kind) == AgentInstallState.Installed);

        ShowClaudeChip = Available("claude");
        ShowCodexChip = Available("codex");
        ShowOpenCodeChip = Available("opencode");
        // A filter on a harness whose chip just hid would leave the user filtering by an invisible
        // chip, likely showing nothing; it falls back to all, which re-runs the filter through
        // OnHarnessFilterChanged.
        if (HarnessFilter == "claude" && !ShowClaudeChip
            || (HarnessFilter == "codex" && !ShowCodexChip)
            || (HarnessFilter == "opencode" && !ShowOpenCodeChip))
            HarnessFilter = "all";
    }

    /// <summary>
    /// The single fixed root as a repo ref. For a non-bare repository whose main checkout lies elsewhere,
    /// that checkout becomes <see cref="SkillRepoRef.ClaudeFallbackRoot"/>.
    /// </summary>
    private async Task<SkillRepoRef> WorkspaceRepoAsync(string rootPath)
    {
        var name = _fixedRootName ?? string.Empty;
        string? fallback = null;
        if (_fixedRepositoryId is { } repositoryId)
        {
            try
            {
                using var scope = _scopeFactory!.CreateScope();
                var repoService = scope.ServiceProvider.GetService<IRepoService>();
                var item = repoService is null
                    ? null
                    : (await repoService.ListRepositoriesAsync()).FirstOrDefault(r => r.Id == repositoryId);
                if (item is not null)
                {
                    if (string.IsNullOrEmpty(name)) name = item.DisplayName;
                    // Only non-bare repositories get a fallback; a bare one has no working tree of
                    // its own for the fixed root to differ from.
                    if (!item.IsBare && scope.ServiceProvider.GetService<IMainCheckoutResolver>() is { } mainResolver)
                    {
                        var main = await mainResolver.ResolveMainCheckoutPathAsync(repositoryId);
                        // Both paths are canonicalized before comparing, so a main checkout that
                        // is the fixed root itself under another spelling is not added as its own
                        // fallback.
                        if (main is not null && !SkillPaths.Comparer.Equals(SkillPaths.Canonicalize(main), SkillPaths.Canonicalize(rootPath)))
                            fallback = main;
                    }
                }
            }
            catch (Exception)
            {
                // Best effort — the skills still scan, just without the fallback read.
            }
        }
        return new SkillRepoRef(name, rootPath) { ClaudeFallbackRoot = fallback };
    }

    /// <summary>
    /// The global scan's repo set: a non-bare repository scans its own path, a bare one its main checkout
    /// (memoized per repository). A bare repository without a main checkout is named in the
    /// "not shown" line instead.
    /// </summary>
    private async Task<(IReadOnlyList<SkillRepoRef> Repos, string? Unscanned)> ScreenReposAsync()
    {
        using var scope = _scopeFactory!.CreateScope();
        var repoService = scope.ServiceProvider.GetService<IRepoService>();
        var items = repoService is null ? Array.Empty<RepositoryListItem>() : await repoService.ListRepositoriesAsync();
        var resolver = scope.ServiceProvider.GetService<IMainCheckoutResolver>();
        var repos = new List<SkillRepoRef>();
        var unscanned = new List<string>();
        foreach (var item in items)
        {
            if (!item.IsBare)
            {
                repos.Add(new SkillRepoRef(item.DisplayName, item.CanonicalPath));
                continue;
            }
            // Resolutions are memoized per repository, including a null result, so a bare repo
            // without a main checkout is not re-resolved on every load until ActivateAsync clears
            // the cache.
            if (!_mainCheckouts.TryGetValue(item.Id, out var mainPath))
            {
                // A resolver failure is treated as no main checkout, so that repository is named
                // in the not-shown line instead of failing the whole scan.
                try { mainPath = resolver is null ? null : await resolver.ResolveMainCheckoutPathAsync(item.Id); }
                catch (Exception) { mainPath = null; }
                _mainCheckouts[item.Id] = mainPath;
            }
            if (mainPath is null) unscanned.Add(item.DisplayName);
            else repos.Add(new SkillRepoRef(item.DisplayName, mainPath));
        }
        // One name gets "it has", several get "they have", e.g. two repos read "Project skills of
        // A, B aren't shown — they have no checkout to scan."
        string? line = unscanned.Count switch
        {
            0 => null,
            1 => $"Project skills of {unscanned[0]} aren't shown — it has no checkout to scan.",
            _ => $"Project skills of {string.Join(", ", unscanned)} aren't shown — they have no checkout to scan."
        };
        return (repos, line);
    }

    /// <summary>Every Claude plugin profile that has a config dir, as a profile ref for the scan.</summary>
    private static async Task<IReadOnlyList<SkillProfileRef>> ClaudeProfilesAsync(IServiceProvider services)
    {
        var targets = await ClaudePluginProfiles.TargetsAsync(services.GetService<IClaudeProfileService>());
        return [.. targets
            .Where(t => !string.IsNullOrWhiteSpace(t.ConfigDir))
            .Select(t => new SkillProfileRef(t.Label, t.ConfigDir!))];
    }

    /// <summary>Whether a discovered skill belongs to the fixed worktree.</summary>
    private bool BelongsToWorkspace(DiscoveredSkill skill)
    {
        // A root-scoped sighting belongs here only when its root is exactly this worktree, per the
        // skill path comparer.
        if (skill.ScopedToRoot is not null)
            return SkillPaths.Comparer.Equals(skill.ScopedToRoot, _fixedRootPath);

        // Without recorded entries only project-scope skills belong here.
        if (skill.Entries.Count == 0)
            return skill.Scope == SkillScope.Project;
        // A main-checkout fallback entry belongs to any fixed worktree; a project entry must lie
        // under the worktree path.
        return skill.Entries.Any(e => e.IsMainCheckoutFallback
            || (e.Origin == SkillOrigin.Project && SkillPaths.IsUnder(e.Path, _fixedRootPath!)));
    }

    private void ApplyFilter()
    {
        IEnumerable<SkillRowViewModel> scoped = ScopeFilter switch
        {
            "machine" => _allRows.Where(r => r.Skill.Scope == SkillScope.Machine),
            "project" => _allRows.Where(r => r.Skill.Scope == SkillScope.Project),
            "plugin" => _allRows.Where(r => r.Skill.Scope == SkillScope.Plugin),
            _ => _allRows
        };

        if (HarnessFilter != "all")
            scoped = scoped.Where(r => r.Skill.SeenBy.Contains(HarnessFilter));

        // The query is trimmed, so whitespace alone counts as no query and shows the whole scoped
        // set.
        var query = SearchText.Trim();
        if (query.Length > 0)
        {
            // Matches name or description case-insensitively; a null description never matches.
            scoped = scoped.Where(r => r.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                                    || (r.Skill.Description?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false));
        }

        // Keep the selection across a rebuild, matched by entry path.
        var selectedPath = SelectedSkill?.EntryPath;
        Rows.Clear();
        foreach (var row in scoped) Rows.Add(row);
        // A selection no longer shown is cleared.
        SelectedSkill = selectedPath is null ? null : Rows.FirstOrDefault(r => r.EntryPath == selectedPath);

        // Singular only for exactly one row; zero reads "0 skills".
        CountLabel = Rows.Count == 1 ? "1 skill" : $"{Rows.Count} skills";
        // Both empty states wait for a first completed load, so neither flashes while the first
        // scan is still running.
        HasNoSkills = _loadedOnce && _allRows.Count == 0;
        HasNoMatches = _loadedOnce && _allRows.Count > 0 && Rows.Count == 0;
        NoMatchesText = query.Length > 0
            ? $"No skills match “{query}”"
            : "No skills match these filters";
    }

    partial void OnSectionChanged(ExplorerSection value)
    {
        // MCP and catalog load lazily on first visit; later visits keep their data until a refresh
        // or activation.
        if (value == ExplorerSection.McpServers && !Mcp.HasLoaded) _ = Mcp.LoadAsync();
        if (value == ExplorerSection.Catalog && !Catalog.HasLoaded) _ = Catalog.ActivateAsync();
    }

    partial void OnSelectedSkillChanged(SkillRowViewModel? value)
    {
        // Unreadable rows and legacy commands load a null path, which leaves the folder panels
        // with no skill to show.
        _ = Folder.LoadAsync(value is not null && value.IsReadable && !value.IsLegacyCommand ? value.DirectoryPath : null);
    }

    partial void OnSearchTextChanged(string value)
    {
        ApplyFilter();
        // The MCP and catalog sections get the same search and harness filter, so switching
        // sections keeps the query.
        Mcp.SetFilter(value, HarnessFilter);
        Catalog.SetFilter(value, HarnessFilter);
    }

    partial void OnScopeFilterChanged(string value) => ApplyFilter();

    partial void OnHarnessFilterChanged(string value)
    {
        ApplyFilter();
        Mcp.SetFilter(SearchText, value);
        Catalog.SetFilter(SearchText, value);
    }

    /// <summary>
    /// ShowScopeFilter is computed, so it is raised by hand when the repo pinning changes.
    /// </summary>
    partial void OnIsScopedToRepoChanged(bool value) => OnPropertyChanged(nameof(ShowScopeFilter));

    /// <summary>Reveal the selected skill in the system file manager.</summary>
    [RelayCommand]
    Task RevealAsync() => WithService<IFilesystemOpener>((opener, row) => opener.OpenFolderAsync(row.RevealPath));

    /// <summary>Open the skill's folder in the user's external editor.</summary>
    [RelayCommand]
    Task OpenInEditorAsync() => WithService<IExternalEditorLauncher>((editor, row) => editor.LaunchAsync(row.DirectoryPath));

    /// <summary>Open a terminal at the skill's folder.</summary>
    [RelayCommand]
    Task OpenTerminalAsync() => WithService<ITerminalLauncher>((terminal, row) => terminal.LaunchAsync(row.DirectoryPath));

    private bool CanDelete() => !IsDeleting;

    /// <summary>
    /// Delete the selected skill after confirmation: a link-only placement is unlinked, anything else moves
    /// to the trash. Under a fixed worktree the confirm dialog loads the removal's impact on that worktree.
    /// Nothing is removed when no confirm dialog is available.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDelete))]
    private async Task DeleteAsync()
    {
        var row = SelectedSkill;
        var plan = row?.RemovalPlan;
        // Without a removal plan there is nothing to delete; without a scope factory there is no
        // confirm dialog to ask.
        if (plan is null || _scopeFactory is null) return;
        // Captured now so a root change while the dialog is open cannot redirect the impact check
        // to another worktree.
        var worktree = _fixedRootPath;
        var removalName = row!.Name;
        var removalPath = plan.Target.Path;
        var removalLink = plan.Action == SkillRemovalAction.RemoveLinkOnly;
        var removalCorrupt = plan.Target.State == SkillEntryState.Corrupt;
        var removalLinkTarget = plan.Target.LinkTarget;
        var removalLegacyCommand = row.IsLegacyCommand;
        var removalOtherPaths = plan.OtherEntries.Select(e => e.Path).ToList();
        var removalSeenByLabels = row.Skill.SeenBy.Select(k => AiHarness.ForKind(k).DisplayName).ToList();
        var prompt = new SkillDeletePrompt(
            Name: removalName, EntryPath: removalPath, IsLink: removalLink, IsBrokenLink: removalCorrupt,
            LinkTarget: removalLinkTarget, IsLegacyCommand: removalLegacyCommand,
            OtherEntryPaths: removalOtherPaths, SeenBy: removalSeenByLabels,
            // The placement's profile names — none for a Claude plugin placement.
            AffectedProfiles: plan.Target.Origin != SkillOrigin.ClaudePlugin ? plan.Target.ProfileLabels ?? [] : [],
            InWorkspace: worktree is not null, HarnessIcon: TryBrand(row));
        // Impact is only assessed under a fixed worktree; the global view passes null and the
        // prompt shows no impact.
        Func<CancellationToken, Task<SkillDeleteImpact>>? loadImpact = worktree is null ? null : async ct =>
        {
            using var loaderScope = _scopeFactory.CreateScope();
            var removals = loaderScope.ServiceProvider.GetRequiredService<ISkillRemovalService>();
            var assessment = await removals.AssessAsync(plan, worktree, ct);
            // The second value is always false here.
            return new SkillDeleteImpact(assessment.TrackedFiles, false);
        };
        using var scope = _scopeFactory.CreateScope();
        var confirm = scope.ServiceProvider.GetService<IConfirmDialogService>();
        // A missing dialog service counts as a refusal, so nothing is removed without an explicit
        // confirmation.
        if (confirm is null || !await confirm.ConfirmDeleteSkillAsync(prompt, loadImpact)) return;

        IsDeleting = true;
        try
        {
            var removals = scope.ServiceProvider.GetRequiredService<ISkillRemovalService>();
            // Not cancellable: once confirmed the removal runs to completion.
            var result = await removals.RemoveAsync(plan, CancellationToken.None);
            if (result.Action == SkillRemovalAction.RemoveLinkOnly)
                Toasts?.Show($"Removed the link {row.Name}.");
            else
            {
                var recycleBin = scope.ServiceProvider.GetService<IRecycleBin>();
                // Captured into a local so the toast action opens the trashed path of this
                // removal.
                var trashed = result.TrashedPath;
                Toasts?.Show($"Moved {row.Name} to the {FileManagerLabels.TrashName}.",
                            recycleBin is null ? null : FileManagerLabels.ShowInTrash,
                            recycleBin is null ? null : () => _ = recycleBin.ShowInTrashAsync(trashed));
            }
            // Cleared before the reload so the rebuild does not try to keep a row that no longer
            // exists.
            SelectedSkill = null;
            // The reload refreshes the list after a removal; a load failure here lands in
            // ErrorMessage, not the delete error dialog.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            var action = plan.Action == SkillRemovalAction.RemoveLinkOnly
                ? "Couldn't remove the link"
                : $"Couldn't move {row.Name} to the {FileManagerLabels.TrashName}";
            await ShowErrorAsync(action, ex.Message);
        }
        finally
        {
            IsDeleting = false;
        }
    }

    /// <summary>
    /// The row's brand icon, or null when building it fails — the confirm then shows the name only.
    /// </summary>
    private static Avalonia.Media.Geometry? TryBrand(SkillRowViewModel row)
    {
        // A failure building the brand icon must not stop the delete; the confirm shows the name
        // only.
        try { return row.BrandGeometry; } catch (Exception) { return null; }
    }

    /// <summary>
    /// Shows an error through the <see cref="IDialogService"/>, falling back to
    /// <see cref="ViewModelBase.ErrorMessage"/> when no dialog service is registered or it fails.
    /// </summary>
    private async Task ShowErrorAsync(string title, string message)
    {
        try
        {
            using var scope = _scopeFactory!.CreateScope();
            var dialog = scope.ServiceProvider.GetService<IDialogService>();
            if (dialog is not null)
            {
                await dialog.ShowDialogAsync(new ErrorDialogViewModel(title, message));
                return;
            }
            // No dialog service registered: the error shows through ErrorMessage instead.
            ErrorMessage = message;
        }
        catch (Exception)
        {
            ErrorMessage = message;
        }
    }

    /// <summary>
    /// Runs <paramref name="action"/> with the selected row and a service from a fresh scope — the shared
    /// reveal/editor/terminal shape. Does nothing when nothing is selected or no scope factory is wired
    /// (design-time construction).
    /// </summary>
    private Task WithService<T>(Func<T, SkillRowViewModel, Task> action) where T : class
    {
        // The row is captured before the await, so a selection change mid-command still acts on
        // the row that was picked.
        var skill = SelectedSkill;
        if (skill is null || _scopeFactory is null) return Task.CompletedTask;
        return RunGuardedAsync(async () =>
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetService<T>();
            // A service that is not registered makes the command a silent no-op.
            if (service is not null) await action(service, skill);
        });
    }
}
