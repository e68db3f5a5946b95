/*
 * End-to-end tests of folder sessions run on the harness. Each test scans a temp folder and
 * creates a session that copies the loose files and gives the nested repository its own worktree.
 * A simulated agent then changes files, and the session is reviewed, applied, merged or discarded.
 * Every step resolves its service from a fresh async scope, so only what the database and disk
 * hold carries from one step to the next. PrepareAsync and RunAgentAsync are the shared steps, and
 * each test ends the agent run before it reviews or discards.
 */
using Microsoft.Extensions.DependencyInjection;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Application.Services.FolderSessions;
using Zensavex.Domain.Enums;

namespace Zensavex.Tests.FolderSessions;

public class FolderSessionFlowTests
{
    [Fact]
    public async Task Preparing_a_session_copies_the_loose_files_and_gives_the_repository_a_worktree()
    {
        await using var harness = await FolderSessionHarness.CreateAsync();
        // The folder id is not needed here, only the created session.
        var (created, _) = await PrepareAsync(harness);

        Assert.Equal("first notes\n", await File.ReadAllTextAsync(Path.Combine(created.WorkspaceRoot, "notes.txt")));
        Assert.Equal("# plan\n", await File.ReadAllTextAsync(Path.Combine(created.WorkspaceRoot, "docs", "plan.md")));
        var worktree = Path.Combine(created.WorkspaceRoot, "app");
        Assert.Equal("main\n", await File.ReadAllTextAsync(Path.Combine(worktree, "main.txt")));
        // The worktree is on a session branch whose name starts with the layout's prefix, not on
        // main.
        Assert.StartsWith(FolderSessionLayout.SessionBranchPrefix, FolderSessionHarness.Git(worktree, "branch", "--show-current"));
        // The source repository's worktree list must name the new path, so the session copy is a
        // linked worktree of that repository.
        Assert.Contains(worktree, FolderSessionHarness.Git(Path.Combine(harness.Source, "app"), "worktree", "list"));

        await using var scope = harness.Scope();
        var detail = await scope.ServiceProvider.GetRequiredService<IFolderSessionService>().GetAsync(created.SessionId);
        Assert.Equal(FolderSessionState.Ready, detail!.Summary.State);
        // Assert.Single also checks that exactly one repository was prepared.
        Assert.Equal(FolderRepoPreparationStep.Ready, Assert.Single(detail.Repositories).Step);
    }

    [Fact]
    public async Task A_link_out_of_the_folder_blocks_a_session_until_it_is_excluded()
    {
        await using var harness = await FolderSessionHarness.CreateAsync();
        // The link target climbs two levels from docs, which puts it outside the source folder.
        File.CreateSymbolicLink(Path.Combine(harness.Source, "docs", "elsewhere"), "../../outside");

        await using var scope = harness.Scope();
        var service = scope.ServiceProvider.GetRequiredService<IFolderSessionService>();
        var scan = await service.ScanAsync(new FolderScanRequest(harness.Source, [], false));
        // Exactly one blocking issue is expected; issues of other severities do not count here.
        var issue = Assert.Single(scan.Issues, i => i.Severity == FolderScanIssueSeverity.Blocking);
        Assert.Equal((FolderScanIssueKind.LinkEscapesRoot, "docs/elsewhere"), (issue.Kind, issue.RelativePath));
        Assert.False(scan.CanCreate);

        // Passing the link's relative path as an exclusion clears the block on a second scan of
        // the same folder.
        var excluded = await service.ScanAsync(new FolderScanRequest(harness.Source, ["docs/elsewhere"], false));
        Assert.True(excluded.CanCreate);
    }

    [Fact]
    public async Task Changes_made_in_a_session_are_reviewed_and_brought_back_to_the_folder()
    {
        await using var harness = await FolderSessionHarness.CreateAsync();
        var (created, _) = await PrepareAsync(harness);
        var worktree = Path.Combine(created.WorkspaceRoot, "app");
        // The agent edits one loose file, adds another, and commits a change inside the worktree.
        await RunAgentAsync(harness, created.SessionId, async () =>
        {
            await File.WriteAllTextAsync(Path.Combine(created.WorkspaceRoot, "notes.txt"), "notes the agent wrote\n");
            await File.WriteAllTextAsync(Path.Combine(created.WorkspaceRoot, "docs", "new.md"), "new\n");
            await File.WriteAllTextAsync(Path.Combine(worktree, "main.txt"), "main, changed\n");
            // The worktree change is committed, so the repository side exists as a commit on the
            // session branch.
            FolderSessionHarness.Git(worktree, "commit", "-q", "-am", "agent work");
        });

        // The review lists both sides: the loose files against the snapshot, the repository against its baseline.
        FolderSessionReview review;
        await using (var scope = harness.Scope())
            review = await scope.ServiceProvider.GetRequiredService<IFolderSessionReviewService>()
                .GetReviewAsync(created.SessionId, FolderChangeRefresh.Gesture);
        // The test relies on group order: the last group holds the loose files and the first group
        // holds the repository.
        var loose = review.Changes.Groups[^1].Changes;
        Assert.Equal(FolderChangeKind.Modify, Assert.Single(loose, c => c.RelativePath == "notes.txt").Kind);
        Assert.Equal(FolderChangeKind.Add, Assert.Single(loose, c => c.RelativePath == "docs/new.md").Kind);
        // The source folder has not changed since the snapshot, so every loose change is Safe.
        Assert.All(loose, c => Assert.Equal(FolderChangeConflict.Safe, c.Conflict));
        var repository = Assert.Single(review.Repositories);
        // The repository change is reported relative to the folder, so it carries the app/ prefix.
        Assert.Equal("app/main.txt", Assert.Single(review.Changes.Groups[0].Changes).RelativePath);

        // The loose files go back to the folder as the review showed them.
        LooseApplyResult applied;
        await using (var scope = harness.Scope())
            applied = await scope.ServiceProvider.GetRequiredService<ILooseFileApplyService>().ApplyAsync(
                new LooseApplyRequest(created.SessionId, loose.Select(c => new LooseApplyRequestItem(
                    new LooseApplySelection(c.RelativePath, null), c.Conflict, false, c.Kind)).ToList()));
        Assert.Equal(LooseApplyOutcome.Applied, applied.Outcome);
        Assert.Equal("notes the agent wrote\n", await File.ReadAllTextAsync(Path.Combine(harness.Source, "notes.txt")));
        Assert.Equal("new\n", await File.ReadAllTextAsync(Path.Combine(harness.Source, "docs", "new.md")));

        // The repository's branch is merged into the folder's own checkout.
        await using (var scope = harness.Scope())
        {
            var integration = scope.ServiceProvider.GetRequiredService<IFolderSessionIntegrationService>();
            // The facts are read first. A null Block is expected, and the facts also supply the
            // tip sha and source branch that the merge request needs.
            var facts = await integration.GetFactsAsync(created.SessionId, repository.WorktreeId!.Value);
            Assert.Null(facts.Block);
            // The request carries the tip sha and source branch exactly as the facts gave them.
            var outcome = await integration.MergeIntoSourceAsync(new RepoMergeRequest(created.SessionId,
                repository.WorktreeId.Value, facts.SessionTipSha, facts.SourceBranch!, "merge the session"));
            Assert.Equal(RepoMergeResult.Merged, outcome.Result);
        }
        Assert.Equal("main, changed\n", await File.ReadAllTextAsync(Path.Combine(harness.Source, "app", "main.txt")));
        // The agent's commit message appears in the source log, so the commit itself came across
        // and not only the file contents.
        Assert.Contains("agent work", FolderSessionHarness.Git(Path.Combine(harness.Source, "app"), "log", "--format=%s"));
    }

    [Fact]
    public async Task A_loose_file_changed_in_the_folder_too_is_reported_and_not_overwritten()
    {
        await using var harness = await FolderSessionHarness.CreateAsync();
        var (created, _) = await PrepareAsync(harness);
        // The agent edits notes.txt inside the session.
        await RunAgentAsync(harness, created.SessionId, () =>
            File.WriteAllTextAsync(Path.Combine(created.WorkspaceRoot, "notes.txt"), "the agent's notes\n"));
        // The user then edits the same file in the source folder, so both sides now differ from
        // the snapshot.
        await File.WriteAllTextAsync(Path.Combine(harness.Source, "notes.txt"), "the user's notes\n");

        FolderSessionReview review;
        await using (var scope = harness.Scope())
            review = await scope.ServiceProvider.GetRequiredService<IFolderSessionReviewService>()
                .GetReviewAsync(created.SessionId, FolderChangeRefresh.Preflight);
        // Only notes.txt is checked; it must appear exactly once in the loose group.
        var notes = Assert.Single(review.Changes.Groups[^1].Changes, c => c.RelativePath == "notes.txt");
        Assert.Equal(FolderChangeConflict.Conflict, notes.Conflict);
        Assert.NotNull(notes.ConflictReason);

        // Applying it as it stands, without forcing, writes nothing.
        LooseApplyResult result;
        await using (var scope = harness.Scope())
            result = await scope.ServiceProvider.GetRequiredService<ILooseFileApplyService>().ApplyAsync(
                new LooseApplyRequest(created.SessionId, [new LooseApplyRequestItem(
                    new LooseApplySelection("notes.txt", null), FolderChangeConflict.Conflict)]));
        // Any outcome except Applied passes here; the check that matters is the next one, that the
        // user's text is untouched.
        Assert.NotEqual(LooseApplyOutcome.Applied, result.Outcome);
        Assert.Equal("the user's notes\n", await File.ReadAllTextAsync(Path.Combine(harness.Source, "notes.txt")));
    }

    [Fact]
    public async Task Discarding_a_session_takes_its_worktree_and_files_away_and_leaves_the_folder_alone()
    {
        await using var harness = await FolderSessionHarness.CreateAsync();
        var (created, _) = await PrepareAsync(harness);
        var worktree = Path.Combine(created.WorkspaceRoot, "app");
        // This work is never applied or merged, so it is what the discard impact should count.
        await RunAgentAsync(harness, created.SessionId, async () =>
        {
            await File.WriteAllTextAsync(Path.Combine(created.WorkspaceRoot, "notes.txt"), "never brought back\n");
            await File.WriteAllTextAsync(Path.Combine(worktree, "main.txt"), "never merged\n");
            FolderSessionHarness.Git(worktree, "commit", "-q", "-am", "unmerged work");
        });

        FolderSessionDiscardResult result;
        await using (var scope = harness.Scope())
        {
            var service = scope.ServiceProvider.GetRequiredService<IFolderSessionService>();
            // The dialog first says what would be lost: the repository's one commit its folder doesn't have,
            // and the one loose file never brought back.
            var whole = await service.GetDiscardImpactAsync(created.SessionId);
            var impact = Assert.Single(whole.Repositories);
            // notes.txt is the one loose change still pending.
            Assert.Equal(1, whole.PendingLooseChanges);
            // The expected tuple is one commit ahead of the source, not merged, and nothing
            // uncommitted, because the agent committed its worktree change.
            Assert.Equal((1, false, 0), (impact.CommitsNotInSource, impact.MergedIntoSource, impact.UncommittedFiles));
            result = await service.DiscardAsync(created.SessionId, FolderSessionDiscardOptions.Default);
        }

        Assert.True(result.Completed, result.Detail);
        // The whole session workspace is gone from disk.
        Assert.False(Directory.Exists(created.WorkspaceRoot));
        var app = Path.Combine(harness.Source, "app");
        // The source repository no longer lists the session's path, so the worktree is
        // unregistered as well as deleted.
        Assert.DoesNotContain(created.WorkspaceRoot, FolderSessionHarness.Git(app, "worktree", "list"));
        // The folder's own copy of notes.txt still holds its original text.
        Assert.Equal("first notes\n", await File.ReadAllTextAsync(Path.Combine(harness.Source, "notes.txt")));
        await using (var scope = harness.Scope())
            Assert.Null(await scope.ServiceProvider.GetRequiredService<IFolderSessionService>().GetAsync(created.SessionId));
    }

    /// <summary>The session's agent starts, does <paramref name="work"/> and ends, as the agent panel drives it.</summary>
    private static async Task RunAgentAsync(FolderSessionHarness harness, Guid sessionId, Func<Task> work)
    {
        // The begin step and the end step each use their own scope, and the work runs between them
        // outside any scope.
        await using (var scope = harness.Scope())
            Assert.True((await scope.ServiceProvider.GetRequiredService<IFolderSessionService>()
                .TryBeginAgentAsync(sessionId)).Started);
        // A failed assertion inside the work leaves the agent marked as running, because the end
        // step never runs.
        await work();
        await using (var scope = harness.Scope())
            await scope.ServiceProvider.GetRequiredService<IFolderSessionService>().MarkAgentEndedAsync(sessionId);
    }

    /// <summary>Scans the folder and prepares a session of it, as the folder-scan screen does.</summary>
    internal static async Task<(FolderSessionCreated Created, Guid FolderId)> PrepareAsync(FolderSessionHarness harness)
    {
        // The folder row must exist before CreateAsync, which takes its id.
        var folderId = await harness.AddFolderAsync();
        await using var scope = harness.Scope();
        var service = scope.ServiceProvider.GetRequiredService<IFolderSessionService>();
        var scan = await service.ScanAsync(new FolderScanRequest(harness.Source, [], false));
        // If the scan fails, the assertion message lists the text of every issue.
        Assert.True(scan.CanCreate, string.Join("; ", scan.Issues.Select(i => i.Message)));
        Assert.Equal("app", Assert.Single(scan.Repositories).RelativePath);
        // The scan result itself goes into the request, so the session is built from what this
        // scan found.
        var created = await service.CreateAsync(new CreateFolderSessionRequest(
            folderId, scan, "first session", false, true, "claude", "claude", null, null));
        return (created, folderId);
    }
}
