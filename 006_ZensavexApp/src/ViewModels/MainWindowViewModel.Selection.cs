using System.ComponentModel;
using Zensavex.App.Services;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Zensavex.Domain.ValueObjects;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Main window view model that binds to the app's state.
/// </summary>
public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Loads every local branch of the current repository and re-announces
    /// FilteredBranchPickerItems once done, whether or not the load succeeded.
    /// </summary>
    private async Task LoadAllLocalBranchesAsync()
    {
        if (_scopeFactory == null || CurrentRepository == null) return;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var worktreeService = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
            var branches = await worktreeService.ListBranchesAsync(CurrentRepository.Id);
            // The list is only cleared after the branch listing succeeds, so a failure keeps the
            // previous branches.
            AllLocalBranches.Clear();
            foreach (var b in branches) AllLocalBranches.Add(b);
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Failed to load local branches");
        }
        finally
        {
            // This runs in finally, so the picker is re-read even when loading throws, for example
            // after the list was cleared.
            OnPropertyChanged(nameof(FilteredBranchPickerItems));
        }
    }

    /// <summary>
    /// Platform-appropriate label for the "show this path in the file manager" action.
    /// </summary>
    public string FileManagerLabel => FileManagerLabels.ShowInFileManager;


    [RelayCommand]
    private void SelectRepository(RepositoryNodeViewModel? repo)
    {
        if (repo == null)
            return;
        // The page is shown before the state change, and the page content is loaded last from the
        // selected node.
        ShowRepositoryPage();
        SelectRepositoryCore(repo);
        RepositoryPage.ShowAsync(repo);
    }

    /// <summary>
    /// The rail/repo-selection state change without any navigation, used by
    /// <see cref="SelectRepository"/>.
    /// </summary>
    private void SelectRepositoryCore(RepositoryNodeViewModel repo)
    {
        CurrentRepository = repo;
        EnsureSelectedRepositoryVisible();

        // The detail follows the same checkout RepositoryCheckouts resolves
        // for the Git page (the main checkout, else the oldest usable
        // up-to-date workspace) — not the most recently opened one.
        if (RepositoryCheckouts.ResolveForGitView(repo, IsCheckoutUsable) is { Node: { } resolved })
            SelectWorktree(resolved);
        else
        {
            CurrentWorktree = null;
            Selection = null;
        }

        // Repository selection drops any highlighted workspace row so that the repository row
        // itself reads selected.
        ClearWorkspaceSelection();

        AiPanel?.ShowRepository(repo.CanonicalPath, repo.Id);
        PersistLastRepositoryAsync(repo.Id);
    }

    [RelayCommand]
    private void SelectWorktree(WorktreeNodeViewModel? wt)
    {
        if (wt == null)
            return;

        // Find owning repo and sync CurrentRepository if different
        var owningRepo = AllRepositories.FirstOrDefault(r => r.Worktrees.Contains(wt));
        if (owningRepo != null && CurrentRepository != owningRepo)
        {
            CurrentRepository = owningRepo;
        }

        CurrentWorktree = wt;
        Selection = wt;
    }


    [RelayCommand]
    private void OpenWorkspaceRow(WorkspaceRowViewModel? row)
    {
        switch (row)
        {
            case WorktreeNodeViewModel wt:
                SelectWorkspace(wt);
                break;
            case FolderSessionNodeViewModel session:
                SelectFolderSession(session);
                break;
            case StandaloneSessionNodeViewModel s:
                SelectStandaloneSessionAsync(s);
                break;
        }
    }

    /// <summary>
    /// Opens the workspace's cloud session on claude.ai in the system browser.
    /// </summary>
    [RelayCommand]
    private async Task OpenWorkspaceInClaudeAiAsync(WorktreeNodeViewModel? wt)
    {
        var url = wt?.CloudSessionUrl;
        if (string.IsNullOrEmpty(url) || _scopeFactory == null) return;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            // GetService is used, so a missing opener silently does nothing.
            var opener = scope.ServiceProvider.GetService<IFilesystemOpener>();
            if (opener != null) await opener.OpenUrlAsync(url);
        }
        catch (Exception ex)
        {
            // Failures to open the cloud page are logged at debug level only, with no status
            // message or toast.
            _logger?.LogDebug(ex, "Failed to open cloud session page for {Path}", wt?.Path);
        }
    }

    /// <summary>
    /// Continues a cloud session in a local CLI tab (the teleport bridge):
    /// opens a teleport tab for the workspace with the cloud session's
    /// continuation command.
    /// </summary>
    [RelayCommand]
    private void ContinueCloudLocally(WorktreeNodeViewModel? wt)
    {
        // A folder workspace's cloud session was promoted into the owning native
        // session row — teleport it into that folder's CLI tab instead of
        // opening a duplicate prefilled tab next to the promoted row.
        if (wt != null && RouteToOwningFolderSession(wt)) return;

        var cloudId = wt?.CloudSessionId;
        if (string.IsNullOrEmpty(cloudId)) return;
        var command = AiHarness.ComposeTeleportCommand(cloudId);
        // A null command means the stored id was rejected as a session token. Nothing is cleared
        // or selected in that case.
        if (command == null)
        {
            _logger?.LogWarning("Cloud session id on {Path} is not a valid session token", wt!.Path);
            return;
        }

        // Opening the teleport tab acts on the workspace the status describes, so the
        // alert is handled the same way a plain open is.
        Inbox.ClearAgentSessionsForWorktree(wt!.Path);
        AcknowledgeAgentStatus(wt);

        var owningRepo = AllRepositories.FirstOrDefault(r => r.AgentWorkspaces.Contains(wt));
        if (owningRepo != null && CurrentRepository != owningRepo)
            CurrentRepository = owningRepo;

        HighlightWorkspace(wt);
        ShowWorkspaceScreen();
        SelectWorktree(wt);
        AiPanel?.OpenTeleportTabAsync(wt.Path, (owningRepo ?? CurrentRepository)?.Id, command);
        AiPanel?.RevealGitTab();
    }

    /// <summary>
    /// Asks the PR-refresh coordinator to check the workspace's PR. Fire-and-forget;
    /// failures are only logged.
    /// </summary>
    internal async Task RequestPrRefreshAsync(WorktreeNodeViewModel wt)
    {
        if (_scopeFactory == null) return;

        try
        {
            using var scope = _scopeFactory.CreateScope();
            // The live checkout's branch, as Git sees it now — the stored BranchName
            // goes stale on branches created behind Zensavex's back.
            string? branch = null;
            try
            {
                var worktreeService = scope.ServiceProvider.GetService<IWorktreeService>();
                if (worktreeService != null)
                    branch = await worktreeService.GetCurrentBranchAsync(wt.Id);
            }
            catch
            {
                // Fall back to the stored branch below.
            }

            branch ??= wt.BranchName;
            // With neither a live nor a stored branch there is nothing to match a PR against, so
            // no refresh is requested.
            if (string.IsNullOrWhiteSpace(branch)) return;

            var prRefreshService = scope.ServiceProvider.GetService<IPrRefreshService>();
            if (prRefreshService == null) return;
            // Single refresh code path: the coordinator resolves its own service scope.
            // The repo id supplies the issue source.
            prRefreshService.RequestRefresh(wt.RepositoryId, branch);
        }
        catch (Exception ex)
        {
            // Failures are logged at debug level only, because callers do not await this call.
            _logger?.LogDebug(ex, "PR refresh request failed for {Path}", wt.Path);
        }
    }

    /// <summary>
    /// After a workspace create, refresh the sidebar and focus the new workspace.
    /// </summary>
    private async Task FocusCreatedWorkspaceAsync(string worktreePath)
    {
        await RefreshAsync();
        var created = FindWorktreeByPath(worktreePath);
        if (created != null)
            SelectWorkspace(created);
    }

    /// <summary>
    /// Opens the create-workspace dialog for the given repository, creates the selected
    /// workspace, and focuses it.
    /// </summary>
    /// <returns>The created workspace path, or null if cancelled / unavailable.</returns>
    // seedPrompt: when set (starter cards on the repo page), it is handed
    // on to the workspace creation.
    // prCheckout: when set, the workspace is seeded on the PR's head.
    // The repository's display name is passed as the dialog's origin header when
    // repositoryId matches a listed repository.
    internal async Task<string?> CreateWorkspaceAndFocusAsync(
        Guid? repositoryId,
        string? seedPrompt = null,
        SourceIssueRef? sourceIssue = null,
        PrCheckoutIntent? prCheckout = null,
        bool lockProject = false,
        OnboardingCreateMode? onboarding = null)
    {
        if (AiPanel == null) return null;

        // The header label is only looked up when an id is given. An unknown id gives a null
        // label.
        var repoLabel = repositoryId is { } rid
            ? AllRepositories.FirstOrDefault(r => r.Id == rid)?.DisplayName
            : null;
        CreateWorkspaceDialogResult? choices = null;
        // The dialog's choices arrive through the callback. They stay null unless the dialog
        // reports them.
        var path = await AiPanel.CreateWorkspaceAsync(
            repositoryId, seedPrompt, sourceIssue, prCheckout, repoLabel, c => choices = c,
            lockProject, onboarding);
        // A null path means the create was cancelled or failed, and nothing is refreshed or
        // focused.
        if (path == null) return null;

        // Project-less creates produce a standalone session, not a worktree. They are focused by
        // that route and return before the workspace lookup.
        if (choices?.Project is { IsNoProject: true })
        {
            await FocusCreatedStandaloneSessionAsync(path);
            // Project-less launch.
            if (onboarding != null)
                AiPanel.SelectPrimaryTab(path);
            else if (OnboardingViewModel.IsPromptlessAgentLaunch(choices))
                Onboarding.ArmTypeAndEnter(path);
            return path;
        }

        // The sidebar must be refreshed before the new path can be found and selected.
        await FocusCreatedWorkspaceAsync(path);

        // Onboarding creates select the agent's primary (Chat) tab so the new
        // workspace opens focused on it.
        if (onboarding != null)
            AiPanel.SelectPrimaryTab(path);

        if (onboarding == null && OnboardingViewModel.IsPromptlessAgentLaunch(choices))
            Onboarding.ArmTypeAndEnter(FindWorktreeByPath(path)?.Path ?? path);

        return path;
    }

    [RelayCommand]
    private async Task CreateAgentWorkspaceAsync(RepositoryNodeViewModel? repo)
    {
        // Without a per-repo target, fall back to the repository the user is
        // looking at.
        repo ??= CurrentRepository;
        if (repo == null || AiPanel == null) return;
        await CreateWorkspaceAndFocusAsync(repo.Id);
    }

    /// <summary>
    /// A repository-page starter card: creates a workspace just like the
    /// dialog's freeform create, with the card's prompt as the seed prompt.
    /// During the guided setup a card runs the setup create instead.
    /// </summary>
    [RelayCommand]
    private async Task CreateStarterWorkspaceAsync(StarterTask? starter)
    {
        var repo = RepositoryPage.Node;
        if (starter == null || repo == null || AiPanel == null) return;
        // The setup create is only used while this repository is the setup target and setup is
        // still in progress. Otherwise a card acts like a freeform create.
        if (Onboarding.IsSetupTarget(repo.Id) && Onboarding.SetupState == "inProgress")
        {
            await RunSetupCreateFromCardAsync(repo, starter);
            return;
        }
        await CreateWorkspaceAndFocusAsync(repo.Id, starter.Prompt);
    }

    private void PushOnboardingRepositoryState()
    {
        // The arguments are, in order: any repository or folder exists; any Git repository or
        // project folder exists; any repository exists.
        // Called in its written form (any repository or folder; whether an agent workspace was
        // ever seen, which this refresh leaves as it is; any Git repository: every repository is one).
        Onboarding.ApplyRepositoryState(
            AllRepositories.Count > 0 || AllFolders.Count > 0,
            Onboarding.HasEverHadAgentWorkspace,
            hasGitRepositories: AllRepositories.Count > 0);
    }

    /// <summary>
    /// Feeds the getting-started tips whether any integration account is connected.
    /// No service counts as connected: there is nothing to check against.
    /// </summary>
    private async Task PushOnboardingAccountStateAsync()
    {
        // Starts true so that a missing scope factory or service reads as connected. A failed read
        // also leaves it true.
        var hasAccounts = true;
        if (_scopeFactory != null)
        {
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var accounts = scope.ServiceProvider.GetService<IIntegrationAccountService>();
                if (accounts != null)
                {
                    var list = await accounts.ListAsync();
                    hasAccounts = list.Count > 0;
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Reading the connected accounts for the getting-started tips failed");
            }
        }
        Onboarding.ApplyAccountState(hasAccounts);
    }

    [RelayCommand]
    private void OpenRepositoryGit(RepositoryNodeViewModel? repo)
    {
        if (repo == null || AiPanel == null) return;

        // The main checkout when one exists — correct for real main repos —
        // else the oldest up-to-date workspace. Never fabricated from repo.Id,
        // which could build a Git page for a path that isn't a worktree this
        // app knows.
        if (RepositoryCheckouts.ResolveForGitView(repo, IsCheckoutUsable) is not { } checkout)
            return;

        OpenRepositoryGitAt(repo, checkout.Node);
    }

    /// <summary>
    /// Selects <paramref name="wt"/> (and its repository) and opens that
    /// checkout's Git & PR page. Split from <see cref="OpenRepositoryGit"/> so
    /// the launch circuit-breaker can run end to end against a test
    /// double checkout without the sidebar's interactive calls.
    /// </summary>
    private void OpenRepositoryGitAt(RepositoryNodeViewModel repo, WorktreeNodeViewModel wt)
    {
        if (AiPanel == null) return;

        // Selecting the worktree first syncs CurrentRepository to the checkout's owner before the
        // AI panel is pointed at the repository.
        SelectWorktree(wt);

        AiPanel.ShowRepository(repo.CanonicalPath, repo.Id);
        // Clearing the workspace highlight leaves the repository row lit for the Git page.
        ClearWorkspaceSelection();
        ShowWorkspaceScreen();
        AiPanel.ShowRepositoryGit(IsCertainMainCheckout(repo, wt));
    }

    /// <summary>
    /// Whether <paramref name="wt"/> is definitely the repository's main
    /// checkout: not an agent workspace, and resolved as the main checkout both
    /// with the usability check and without it.
    /// </summary>
    private bool IsCertainMainCheckout(RepositoryNodeViewModel repo, WorktreeNodeViewModel wt)
    {
        // All three checks are required. A checkout that is the main one only when unusable
        // checkouts are ignored is not treated as certainly main, so the Git page is not shown as
        // the main checkout by mistake.
        return !wt.IsAgentWorkspace
            && ReferenceEquals(RepositoryCheckouts.ResolveMain(repo, IsCheckoutUsable), wt)
            && ReferenceEquals(RepositoryCheckouts.ResolveMain(repo, _ => true), wt);
    }

    private void OnBranchSwitched(object? sender, string branch)
    {
        // The task is kept so callers can await the refresh a branch switch started.
        BranchSwitchRefresh = RefreshAsync();
    }

    [RelayCommand]
    private void OpenWorkspaceGit(WorktreeNodeViewModel? node)
    {
        if (node == null || AiPanel == null) return;

        // Per-workspace Git deep link: a workspace owned by a folder session
        // routes to that session instead.
        if (TryResolveFolderSessionOwner(node.Path, node, out var owner))
        {
            // Whether the owner's terminal was running is captured before routing, since routing
            // to the owner can start it. The Git page is only shown directly for a session that
            // was already live.
            var ownerActive = owner != null && AiPanel!.RunningTerminals.Contains(owner.Path);
            RouteToOwningFolderSession(node);
            // Show Git directly only when the owner's terminal was already running,
            // the folder review shows that owner, and the workspace tab is selected.
            if (ownerActive
                && _folderReview != null
                && ReferenceEquals(_folderReview.Session, owner)
                && IsWorkspaceTabSelected)
            {
                AiPanel.ShowGit();
            }
            // A folder-owned workspace always returns here. The plain workspace selection below
            // must not run, or it would open the workspace next to its owning session.
            return;
        }

        SelectWorkspace(node);
        AiPanel.ShowGit();
        // Agent workspaces also land on the review tab. Other checkouts keep whatever detail tab
        // they had.
        if (node.IsAgentWorkspace) _worktreeDetail?.SwitchToReviewTab();
    }

    private void HighlightWorkspace(WorkspaceRowViewModel? row)
    {
        _highlightedRow = row;
        UpdateSidebarHighlights();
    }

    private void ClearWorkspaceSelection()
    {
        HighlightWorkspace(null);
    }

    private void UpdateSidebarHighlights()
    {
        var inWorkspace = SelectedActivityTab == ActivityTab.Workspace;
        var inRepositoryPage = SelectedActivityTab == ActivityTab.RepositoryPage;
        foreach (var repo in AllRepositories)
        {
            // A repo with a highlighted child must read unselected, or two caret rows sit lit.
            repo.IsSelected = (inRepositoryPage
                               || (inWorkspace && _highlightedRow == null))
                               && ReferenceEquals(repo, CurrentRepository);
            // Only one workspace row can be lit, the one held in _highlightedRow. Outside the
            // workspace screen every workspace row reads unselected.
            foreach (var worktree in repo.AgentWorkspaces)
                worktree.IsSelected = inWorkspace && ReferenceEquals(worktree, _highlightedRow);
        }
        UpdateFolderHighlights(inWorkspace);
        foreach (var session in AllStandaloneSessions)
            session.IsSelected = inWorkspace && ReferenceEquals(session, _highlightedRow);
        // Standalone rows and the rail tray are rebuilt after the flags are set, so both read the
        // updated selection.
        SyncStandaloneSessionRows();
        RebuildRailWorkspaces();
    }

    public bool HasRailOverflow => RailOverflowCount > 0;

    public string RailOverflowLabel => $"+{RailOverflowCount}";

    public bool HasRailWorkspaces => RailWorkspaces.Count > 0;

    /// <summary>
    /// The rail's active-workspace tray: the active rows capped at five, with the
    /// remainder counted as the overflow.
    /// </summary>
    internal void RebuildRailWorkspaces()
    {
        // The tray order is fixed by this concatenation: project-less standalone sessions first,
        // then repository agent workspaces, then folder link sessions, then folder sessions. The
        // first five across that order are shown, so reordering these clauses changes which rows
        // reach the tray.
        var all = AllStandaloneSessions
            .Where(s => s.IsAgentActive && IsProjectlessRow(s))
            .Cast<WorkspaceRowViewModel>()
            .Concat(AllRepositories.SelectMany(r => r.AgentWorkspaces)
                .Where(w => w.IsAgentActive && !w.IsHiddenFolderSessionMember))
            .Concat(AllFolders.SelectMany(f => f.LinkSessions).Where(s => s.IsAgentActive))
            .Concat(AllFolderSessions.Where(s => s.IsAgentActive && IsolatedFolderSessions))
            .ToList();
        // Example: with eight active rows, the tray holds the first five and RailOverflowCount
        // becomes 3, shown as "+3". With three active rows the overflow is 0 and HasRailOverflow
        // is false.
        var tray = all.Take(5).ToList();

        // RailWorkspaces is only rebuilt when the first five differ by reference, so a highlight
        // pass with no change in activity leaves the bound collection alone.
        if (!tray.SequenceEqual(RailWorkspaces))
        {
            RailWorkspaces.Clear();
            foreach (var row in tray) RailWorkspaces.Add(row);
        }

        // Math.Max keeps the count at zero or above.
        RailOverflowCount = Math.Max(0, all.Count - tray.Count);
        // HasRailWorkspaces is computed from the collection, so it is announced here whether or
        // not the tray was rebuilt.
        OnPropertyChanged(nameof(HasRailWorkspaces));
    }
}
