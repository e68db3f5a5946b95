using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Zensavex.Application.Dto;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Application.Services;
using Zensavex.Application.Services.FolderSessions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Zensavex.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{


    /// <summary>
    /// Deletes a scope one-shot, assuming the caller has confirmed it. The node disappears
    /// immediately; if the delete throws, the node is restored by re-reading the list and
    /// the failure is shown as a dialog — never just a status line.
    /// On success the optional status message is shown, followed by the folder-left-behind notice.
    /// </summary>
    private async Task DeleteWorktreeOptimisticAsync(
        WorktreeNodeViewModel node, bool deleteLocalBranch, bool forceBranchDelete, string successMessage = null)
    {
        // Without a scope factory there is no service to delete through, so the row is left
        // untouched.
        if (_scopeFactory == null) return;
        // A refused delete returns before anything changes: nothing is marked pending and no row
        // is removed.
        if (await RefuseFolderSessionMemberDeleteAsync(node)) return;

        // The Id goes into the pending set before the row is removed. A refresh running in between
        // then skips the scope instead of adding it back while the delete is still running.
        _pendingWorktreeDeletions.Add(node.Id);
        // The row leaves the tree before the service call, so the person sees it vanish at once. A
        // failure has to undo this through a refresh.
        await RemoveWorktreeNodeAsync(node);

        WorktreeDeleteResult result;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var worktreeService = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
            result = await worktreeService.DeleteWorktreeAsync(node.Id, deleteLocalBranch, forceBranchDelete);
        }
        catch (Exception ex)
        {
            // The pending mark has to be cleared before the recovery refresh below. Otherwise that
            // refresh would keep skipping the Id and the row would never come back.
            _pendingWorktreeDeletions.Remove(node.Id);
            _logger?.LogError(ex, "Worktree delete failed; restoring row");
            StatusMessage = "Delete failed: " + ex.Message;
            // The recovery refresh is best-effort: if it throws, the row stays hidden until the next
            // refresh, but the error dialog below is unconditional.
            try { await RefreshAsync(); }
            catch (Exception refreshException) { _logger?.LogWarning(refreshException, "Restoring the row after a failed delete failed"); }
            await ShowErrorDialogAsync("Couldn't delete the workspace", ex.Message);
            return;
        }

        // Clearing the mark after a successful delete is harmless: the service no longer lists the
        // scope, so later refreshes have nothing to bring back.
        _pendingWorktreeDeletions.Remove(node.Id);
        if (successMessage != null) StatusMessage = successMessage;
        await AfterWorkspaceDeletedAsync(node, result);
    }


    /// <summary>
    /// Rebuilds the sidebar tree against the live <c>repo_service</c>, reusing unchanged node
    /// instances so UI selection stays valid.
    /// </summary>
    private async Task RefreshCoreAsync()
    {
        if (_scopeFactory == null) return;

        var sw = Stopwatch.StartNew();
        using var scope = _scopeFactory.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<IRepoService>();
        var repos = await repo.ListRepositoriesAsync();

        // ToDictionary throws on a duplicate Id, so each node in AllRepositories must have a
        // distinct Id.
        var existingById = AllRepositories.ToDictionary(r => r.Id);
        var desired = new List<RepositoryNodeViewModel>(repos.Count);
        foreach (var item in repos.OrderBy(r => r.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            // An existing node is updated in place rather than replaced, so selection and bindings
            // that hold it stay valid.
            if (existingById.TryGetValue(item.Id, out var vm)) vm.Apply(item);
            else vm = new RepositoryNodeViewModel(item);
            desired.Add(vm);
        }

        var desiredRepoIds = desired.Select(r => r.Id).ToHashSet();

        // Clear agent_session volatiles only for repos that left the catalog this refresh (not every node).
        foreach (var vm in AllRepositories.Where(r => !desiredRepoIds.Contains(r.Id)).ToList())
            ForgetRepositoryAgentState(vm);

        // The repository list is reconciled before worktrees are read. Repositories new in this
        // pass then get their worktrees too, and removed ones are no longer queried.
        ReconcileRepositoryGroup(AllRepositories, desired);

        // Worktrees are listed per repository and reconciled against the Worktrees
        // already nested under each RepositoryNodeViewModel.
        foreach (var vm in AllRepositories)
        {
            var wtItems = await repo.ListWorktreesAsync(vm.Id);
            var wtById = wtItems.ToDictionary(w => w.Id);

            // Worktrees that are no longer listed go through DropWorktreeNode first, so their
            // agent state and folder-session link are cleared. The reconcile below would only
            // remove them.
            foreach (var wt in vm.Worktrees.Where(w => !wtById.ContainsKey(w.Id)).ToList())
                DropWorktreeNode(vm, wt);

            var wtExisting = vm.Worktrees.ToDictionary(w => w.Id);
            var wtDesired = new List<WorktreeNodeViewModel>(wtItems.Count);
            foreach (var item in wtItems)
            {
                // An optimistically deleted scope stays out of the tree while the background delete is
                // still running, so a refresh can't bring it back as a "ghost" row. When the delete fails,
                // DeleteWorktreeOptimisticAsync's catch refreshes (clearing the pending flag) and the row returns.
                if (_pendingWorktreeDeletions.Contains(item.Id)) continue;
                if (wtExisting.TryGetValue(item.Id, out var wtVm)) wtVm.Apply(item);
                else wtVm = new WorktreeNodeViewModel(item);
                wtDesired.Add(wtVm);
            }

            NodeReconciler.ReconcileById(vm.Worktrees, wtDesired, w => w.Id);
            vm.SyncAgentWorkspaces();
        }

        // Folder nodes and the sessions under each.
        await ReconcileFolderNodesAsync(scope);
        // Standalone sessions after the folders: a folder's session is shown under its folder.
        await ReconcileStandaloneSessionNodesAsync(scope);

        // This runs after folder nodes are reconciled, so it maps against the current folder
        // sessions.
        MapNestedSessionRows();

        // Partition the sidebar into Recent and Other and refresh each group's inline org groups.
        SyncRepositoryGroups();
        // Selection is resolved after the groups are rebuilt. The highlight comes after selection
        // because it re-finds rows in the final tree.
        ReconcileCurrentSelection();
        ReconcileWorkspaceHighlight();
        OnPropertyChanged(nameof(FilteredRepositories));
        OnPropertyChanged(nameof(CurrentRepositoryWorktrees));
        // Folders are configured places too: a folder registered and still empty must show the
        // configured sidebar, not the first-run screen.
        HasNoRepositories = AllRepositories.Count == 0 && AllFolders.Count == 0;
        PushOnboardingRepositoryState();

        sw.Stop();
        _logger?.LogInformation(
            "repos: refresh loaded {RepoCount} repos in {ElapsedMs}ms",
            AllRepositories.Count, sw.ElapsedMilliseconds);
    }

    private void ReconcileWorkspaceHighlight()
    {
        // A known terminal directory wins: the highlight follows that path, whatever row was
        // highlighted before.
        var dir = AiPanel?.CurrentTerminalDirectory;
        if (dir != null)
        {
            // Paths are compared ordinally, so they must match exactly, including case and
            // trailing separators.
            _highlightedRow = (WorkspaceRowViewModel?)AllRepositories.SelectMany(r => r.AgentWorkspaces)
                .FirstOrDefault(w => string.Equals(w.Path, dir, StringComparison.Ordinal))
                // Session rows are not the repos catalog's agent workspaces — without this lookup the
                // folder session a directory change just reported never highlights.
                ?? FindFolderSessionByPath(dir);
        }
        else
        {
            // No terminal directory is in play. An empty pane clears the highlight; otherwise the
            // highlighted row is re-found in the rebuilt tree.
            bool emptyPanePaused = AiPanel is { HasNoWorkspaceOpen: true } or { ShowSelectRepoEmptyState: true };
            if (emptyPanePaused)
            {
                _highlightedRow = null;
            }
            else
            {
                // Any other kind of highlighted row, or none, is left unchanged here.
                switch (_highlightedRow)
                {
                    // Re-find by Id in the new collection rather than keeping the old instance:
                    // during a refresh the previous node is already detached from the tree.
                    case WorktreeNodeViewModel wt:
                        _highlightedRow = AllRepositories.SelectMany(r => r.AgentWorkspaces)
                            .FirstOrDefault(w => w.Id == wt.Id);
                        break;
                    case FolderSessionNodeViewModel ss:
                        _highlightedRow = FindFolderSessionById(ss.Id);
                        break;
                }
            }
        }

        UpdateSidebarHighlights();
    }

    /// <summary>
    /// Partitions repositories and folders into Recent (activity or added within the last 14 days) and
    /// Other, and updates each group's header, visibility and expansion. Other's expansion is only reset
    /// when grouping switches on or off; the selected row's group is expanded when grouping switches or
    /// the selection moves to another section.
    /// </summary>
    private void SyncRepositoryGroups()
    {
        // The cutoff is exactly 14 days before now in UTC. Run at 20 May 12:00 UTC, anything with
        // activity or added at or after 6 May 12:00 counts as recent.
        var cutoff = DateTime.UtcNow.AddDays(-14);
        var recent = AllRepositories
            .Where(r => r.LastAgentActivityAt >= cutoff || r.AddedAt >= cutoff)
            .OrderBy(r => r.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var folders = AllFolders.Where(f => IsRecentFolder(f, cutoff)).ToList();
        HasRecentRepositories = recent.Count > 0 || folders.Count > 0;

        var recentIds = recent.Select(r => r.Id).ToHashSet();
        // When nothing is recent, grouping is off and every repository and folder lands in Other.
        var otherRepos = HasRecentRepositories
            ? AllRepositories.Where(r => !recentIds.Contains(r.Id)).ToList()
            : AllRepositories.ToList();
        var recentFolderIds = folders.Select(f => f.Id).ToHashSet();
        var otherFolders = HasRecentRepositories
            ? AllFolders.Where(f => !recentFolderIds.Contains(f.Id)).ToList()
            : AllFolders.ToList();

        ReconcileRepositoryGroup(RecentRepositories, recent);
        ReconcileRepositoryGroup(OtherRepositories, otherRepos);
        NodeReconciler.ReconcileById(RecentFolders, folders, f => f.Id);
        NodeReconciler.ReconcileById(OtherFolders, otherFolders, f => f.Id);
        _recentGroup.SyncOrgGroups();
        _otherGroup.SyncOrgGroups();

        // Recent never shows a header and is always expanded. Other gets a header only while
        // grouping is active.
        _recentGroup.ShowHeader = false;
        _recentGroup.IsVisible = HasRecentRepositories;
        _otherGroup.ShowHeader = HasRecentRepositories;
        // With grouping off, Other stays visible even when empty, because it is then the only
        // group.
        _otherGroup.IsVisible = !HasRecentRepositories || OtherRepositories.Count > 0 || OtherFolders.Count > 0;

        _recentGroup.IsExpanded = true;

        // Other's expansion is set only when grouping switches on or off. This keeps the person's
        // manual collapse or expand across ordinary refreshes.
        bool groupingChanged = _lastGroupingActive != HasRecentRepositories;
        if (groupingChanged)
        {
            _lastGroupingActive = HasRecentRepositories;
            _otherGroup.IsExpanded = !HasRecentRepositories;
        }

        (Guid Id, bool Recent)? sel = CurrentRepository != null
            ? (CurrentRepository.Id, recentIds.Contains(CurrentRepository.Id))
            : CurrentFolder != null ? (CurrentFolder.Id, recentFolderIds.Contains(CurrentFolder.Id)) : null;

        // The group is expanded only when grouping switched or the selection moved section. A
        // refresh that leaves the selection in place keeps any group the person collapsed.
        if (sel.HasValue && (groupingChanged || sel != _lastSelectionSection))
            EnsureSelectedRepositoryVisible();
        _lastSelectionSection = sel;
    }

    /// <summary>
    /// Makes sure whichever repository (or, without one, folder) the person is working in is in an
    /// expanded group, and records which section it sits in.
    /// </summary>
    private void EnsureSelectedRepositoryVisible()
    {
        var repo = CurrentRepository;
        if (repo != null)
        {
            // Both collections are checked. They come from the same disjoint split, so at most one
            // branch applies.
            if (RecentRepositories.Contains(repo))
            {
                _recentGroup.IsExpanded = true;
                _lastSelectionSection = (repo.Id, true);
            }
            if (OtherRepositories.Contains(repo))
            {
                _otherGroup.IsExpanded = true;
                _lastSelectionSection = (repo.Id, false);
            }
            return;
        }
        var folder = CurrentFolder;
        if (folder == null) return;
        if (RecentFolders.Contains(folder))
        {
            _recentGroup.IsExpanded = true;
            _lastSelectionSection = (folder.Id, true);
        }
        if (OtherFolders.Contains(folder))
        {
            _otherGroup.IsExpanded = true;
            _lastSelectionSection = (folder.Id, false);
        }
    }

    /// <summary>
    /// Reconciles a sidebar collection against a desired, already-ordered list, reusing instances by Id.
    /// </summary>
    private static void ReconcileRepositoryGroup(
        ObservableCollection<RepositoryNodeViewModel> target,
        IReadOnlyList<RepositoryNodeViewModel> desired)
    {
        NodeReconciler.ReconcileById(target, desired, r => r.Id);
    }

    /// <summary>
    /// Re-resolves the selected repository/worktree after a tree rebuild, dropping the selection when
    /// the node no longer exists (e.g. it was deleted from outside the app).
    /// </summary>
    private void ReconcileCurrentSelection()
    {
        // The folder selection is resolved first and independently of the repository selection.
        ReconcileCurrentFolder();
        if (CurrentRepository != null)
        {
            var repoVm = AllRepositories.FirstOrDefault(r => r.Id == CurrentRepository.Id);
            if (repoVm == null)
            {
                // A repository that has gone takes its worktree and selection with it. The
                // worktree check below is then skipped.
                CurrentRepository = null;
                CurrentWorktree = null;
                Selection = null;
            }
            else if (!ReferenceEquals(repoVm, CurrentRepository))
            {
                CurrentRepository = repoVm;
            }
        }

        // The worktree is looked up in the repository just re-resolved, so a replaced repository
        // node is searched, not the old one.
        if (CurrentWorktree != null && CurrentRepository != null)
        {
            var wtVm = CurrentRepository.Worktrees
                .FirstOrDefault(w => w.Id == CurrentWorktree.Id);
            if (wtVm == null)
            {
                CurrentWorktree = null;
                Selection = null;
            }
            else if (!ReferenceEquals(wtVm, CurrentWorktree))
            {
                // Selection is moved along with CurrentWorktree, so both point at the same live
                // instance.
                CurrentWorktree = wtVm;
                Selection = wtVm;
            }
        }
    }

    private static Avalonia.Controls.Window GetMainWindow()
        => (Avalonia.Application.Current?.ApplicationLifetime
            as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;

    /// <summary>
    /// Shows the folder page for <paramref name="folder"/>, then reads what each of its sessions'
    /// recovery bar offers.
    /// </summary>
    private void ShowFolderPageFor(FolderNodeViewModel folder, FolderSessionNodeViewModel focus)
    {
        FolderPage.Show(folder, focus);
        RefreshFolderPageFacts();
    }

    /// <summary>
    /// Reads what each session of the shown folder offers its recovery bar, off the UI.
    ///
    /// A session the read could not be taken for keeps the facts it already had: dropping to "nothing
    /// to show" would paint a regression the person never caused, and the stale answer is the best one
    /// this pass has.
    /// </summary>
    private void RefreshFolderPageFacts()
    {
        var folder = FolderPage.Node;
        if (folder == null || _scopeFactory == null) return;

        // A new ticket supersedes whatever read is in flight: a folder opened, left empty and opened
        // again otherwise lets the first read — the slow one — land last.
        FolderRecoveryFactsRefresh = LoadFolderRecoveryFactsAsync(folder, ++_folderRecoveryFactsTicket);
    }


    private void EndRemovingHere(FolderSessionNodeViewModel session)
    {
        _folderSessionsRemovingHere.Remove(session.Id);
        session.IsRemovingHere = false;
    }


    /// <summary>
    /// Reads how a session's interrupted apply can continue, with an error dialog on a failing read.
    /// Null only when the decision must not be guessed at (service absent, or the read throws).
    /// </summary>
    private async Task<InterruptedApplyAnalysis> AnalyzeInterruptedApplyAsync(FolderSessionNodeViewModel session,
        string failureTitle)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var apply = scope.ServiceProvider.GetRequiredService<ILooseFileApplyService>();
            return await apply.AnalyzeInterruptedAsync(session.Id);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Reading the unfinished apply of folder session {SessionId} failed", session.Id);
            await ShowErrorDialogAsync(failureTitle, ex.Message);
            // Null tells the caller not to choose a continuation. The error has already been
            // shown.
            return null;
        }
    }
}
