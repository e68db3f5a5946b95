// Another version's member (uses FolderSessionNodeViewModel.Members, SyncPullRequestsTo): left out, not built.
    /// <summary>
    /// Records one folder session repository's pull request and refreshes the rows that show it.
    /// </summary>
    private async Task RecordFolderSessionPullRequestAsync(WorktreeDetailViewModel detail, string url)
    {
        var session = this.FindFolderSessionById(detail.FolderSessionId);
        var member = session?.Members.FirstOrDefault(m => m.WorktreeId == detail.WorktreeId);
        var branch = member?.Branch;
        // Without the session, this worktree's member in it, or a non-blank branch, nothing is
        // recorded and no refresh follows.
        if (session is null || member is null || string.IsNullOrWhiteSpace(branch))
        {
            return;
        }

        try
        {
            // A fresh scope per call; the service and its scoped dependencies are disposed when
            // the record finishes.
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IFolderSessionIntegrationService>();
            await service.RecordPullRequestAsync(session.Id, member.WorktreeId, url, default);
        }
        catch (Exception ex)
        {
            // A failed record is only logged at debug level and skips the refresh, so the rows
            // keep what they showed.
            _logger?.LogDebug(ex, "Recording the folder session's pull request failed");
            return;
        }

        // After the refresh, the session and member are found again by id among AllFolders;
        // refreshed is null if either no longer exists.
        await RefreshAsync();
        var reloaded = AllFolders.SelectMany(f => f.Sessions).FirstOrDefault(s => s.Id == session.Id);
        var refreshed = reloaded?.Members.FirstOrDefault(m => m.WorktreeId == member.WorktreeId);

        // Row updates are posted to the UI thread; the conflict and ref flags are copied from the
        // member found before recording.
        Dispatcher.UIThread.Post(() =>
        {
            detail.SyncPullRequestsTo(refreshed);
            detail.GenuinelyConflicts = member.GenuinelyConflicts;
            detail.UnreadableRef = member.HasUnreadableIntegrationRef;
            detail.NoSourceBranch = member.HasNoSourceBranch;
            var card = FindWorktreeById(detail.WorktreeId);
            card?.SyncPullRequestsTo(refreshed);
            card?.NotifyTabsChanged();
            this.FolderMembersChanged?.Invoke(session.Id);
        });
    }
