/*
 * Drives each repository and store from AddZensavexPersistence against a real state.db. A test
 * builds a domain object and adds it in one scope, then reads, changes and deletes it in later
 * scopes. Each later scope is a fresh context, so every assertion sees what was stored, including
 * Sha values, label and image lists, and rows removed along with a deleted parent. Repo, Db and
 * Save resolve from one scope, and Save commits through IUnitOfWork. AddRepositoryAsync and
 * AddAccountAsync seed a parent row in a scope of its own and return it for its Id.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.ValueObjects;
using Zensavex.Persistence;

namespace Zensavex.Tests.Persistence;

/// <summary>
/// One round (save, query, update, delete) per repository, each step in its own scope so every
/// read comes back from the database file.
/// </summary>
public class RepositoryRoundTripTests
{
    /// <summary>
    /// Every timestamp in the tests is an offset of this UTC instant, so stored times compare
    /// exactly.
    /// </summary>
    private static readonly DateTime T0 = new(2026, 5, 1, 9, 0, 0, DateTimeKind.Utc);

    [Fact]
    public async Task Worktrees_round_trip_and_a_removed_review_worktree_dates_its_repository()
    {
        await using var store = await PersistenceStore.InitializedAsync();
        var repository = await AddRepositoryAsync(store);
        // A review-purpose worktree of the seeded repository, at head abc123.
        var worktree = Worktree.Create(repository.Id, "/work/repo/.wt/review-1", "review/1", new Sha("abc123"),
            WorktreePurpose.Review, "main", null, null, "claude", null, null, null, null, T0);

        await using (var scope = store.Scope())
        {
            Repo<IWorktreeRepository>(scope).Add(worktree);
            await Save(scope);
        }

        await using (var scope = store.Scope())
        {
            var found = await Repo<IWorktreeRepository>(scope).FindByPathAsync("/work/repo/.wt/review-1");
            Assert.NotNull(found);
            Assert.Equal(new Sha("abc123"), found.HeadSha);
            Assert.Single(await Repo<IWorktreeRepository>(scope).ListForRepositoryAsync(repository.Id));
            // The head advance happens two hours on. The last scope expects that time on the
            // repository after the worktree is gone.
            found.RecordHeadAdvanced(new Sha("def456"), T0.AddHours(2));
            await Save(scope);
        }

        await using (var scope = store.Scope())
        {
            var found = await Repo<IWorktreeRepository>(scope).FindWithRepositoryAsync(worktree.Id);
            Assert.Equal(new Sha("def456"), found!.HeadSha);
            Assert.Equal("/work/repo", found.Repository.CanonicalPath);
            // Removing this review worktree is what sets the repository's LastAgentActivityAt to
            // the head-advance time, as the last scope checks.
            await Repo<IWorktreeRepository>(scope).RemoveAsync(found);
            await Save(scope);
        }

        await using (var scope = store.Scope())
        {
            Assert.Null(await Repo<IWorktreeRepository>(scope).FindAsync(worktree.Id));
            var db = Db(scope);
            Assert.Equal(T0.AddHours(2), (await db.Repositories.SingleAsync()).LastAgentActivityAt);
        }
    }

    [Fact]
    public async Task Inbox_pull_requests_keep_their_activity_and_go_with_their_account()
    {
        await using var store = await PersistenceStore.InitializedAsync();
        var account = await AddAccountAsync(store);
        // An open inbox pull request of reason Mine for the seeded account, at head aaa111.
        var pr = new InboxPullRequest
        {
            IntegrationAccountId = account.Id, Provider = ProviderKind.GitHub, ExternalId = "42",
            Reason = InboxPrReason.Mine, Title = "Fix the thing", SourceSha = new Sha("aaa111"),
            State = PullRequestState.Open, RepositoryName = "acme/app",
        };
        // One review, one file comment, one failed check and one approval event are recorded
        // before the first save, so all four child collections are written with the parent.
        pr.RecordReview("r1", "u2", "bob", PrReviewVerdict.Approved, T0, false, T0);
        pr.RecordComment("c1", "u2", "bob", false, "nit", T0, T0, false, T0, "src/a.cs", 3);
        pr.RecordCheckFailure("build", PrCheckState.Failure, null, false, T0);
        pr.TryRecordEvent(InboxPrEventKind.Approved, "approved:r1", "u2", "bob", false, T0, true, T0);

        await using (var scope = store.Scope())
        {
            Repo<IInboxPullRequestRepository>(scope).Add(pr);
            await Save(scope);
        }

        await using (var scope = store.Scope())
        {
            var repo = Repo<IInboxPullRequestRepository>(scope);
            var open = Assert.Single(await repo.ListOpenForAccountAsync(account.Id, InboxPrReason.Mine));
            // Reviews, comments and events are loaded through LoadActivityAsync and checks through
            // LoadChecksAsync before they are asserted.
            await repo.LoadActivityAsync(open);
            await repo.LoadChecksAsync(open);
            Assert.Single(open.Reviews);
            Assert.Equal("src/a.cs", Assert.Single(open.Comments).FilePath);
            // RecordCheckFailure was given no sha, so the check took the pull request's source
            // sha.
            Assert.Equal(new Sha("aaa111"), Assert.Single(open.Checks).HeadSha);
            Assert.Single(open.Events);
            open.Checks.Single().MarkNotified();
            // Retired a day later, it leaves the open list but stays in ListMineForAccountAsync.
            open.Retire(T0.AddDays(1));
            await Save(scope);
        }

        await using (var scope = store.Scope())
        {
            var repo = Repo<IInboxPullRequestRepository>(scope);
            Assert.Empty(await repo.ListOpenForAccountAsync(account.Id, InboxPrReason.Mine));
            var retired = Assert.Single(await repo.ListMineForAccountAsync(account.Id));
            await repo.LoadChecksAsync(retired);
            // The check's notified mark survives the save.
            Assert.True(retired.Checks.Single().Notified);

            var db = Db(scope);
            // Deleting the account must also remove its pull requests with their checks and
            // events, as the next scope asserts.
            db.IntegrationAccounts.Remove(await db.IntegrationAccounts.SingleAsync());
            await Save(scope);
        }

        await using (var scope = store.Scope())
        {
            var db = Db(scope);
            Assert.Empty(await db.InboxPullRequests.ToListAsync());
            Assert.Empty(await db.InboxPullRequestChecks.ToListAsync());
            Assert.Empty(await db.InboxPullRequestEvents.ToListAsync());
        }
    }

    [Fact]
    public async Task Pull_requests_comments_and_fix_jobs_round_trip()
    {
        await using var store = await PersistenceStore.InitializedAsync();
        var repository = await AddRepositoryAsync(store);
        var account = await AddAccountAsync(store);
        // A GitHub pull request number 7 in the seeded repository and account, with source sha
        // bbb222.
        var pr = PullRequest.FromProviderSnapshot(repository.Id, account.Id, new PrDto(
            ProviderKind.GitHub, "7", "https://example.invalid/pr/7", "Add cache", "body", "u1", true, false,
            "feature/cache", "main", "bbb222", PullRequestState.Open, "https://example.invalid/acme/app.git"), T0);
        var comment = pr.RecordComment(new PrCommentDto(
            ProviderKind.GitHub, "7", "c9", "u2", "bob", false, "please rename", T0, T0, "src/cache.cs", 12, "t1",
            false, CommentKind.Review), T0);

        await using (var scope = store.Scope())
        {
            Repo<IPullRequestRepository>(scope).Add(pr);
            await Save(scope);
        }

        CommentFixJob job;
        await using (var scope = store.Scope())
        {
            // Found by the comment's own id, with its pull request attached.
            var found = await Repo<IPullRequestRepository>(scope).FindCommentWithPullRequestAsync(comment.Id);
            Assert.Equal("7", found!.PullRequest!.ExternalId);
            // A queued job counts as active for its comment, as the next scope asserts.
            job = CommentFixJob.Queue(found.Id, T0);
            Repo<ICommentFixJobRepository>(scope).Add(job);
            await Save(scope);
        }

        await using (var scope = store.Scope())
        {
            Assert.True(await Repo<ICommentFixJobRepository>(scope).HasActiveForCommentAsync(comment.Id));
            var withContext = await Repo<IPullRequestRepository>(scope).FindWithContextAsync(pr.Id);
            Assert.Equal(account.Id, withContext!.IntegrationAccount!.Id);
            Assert.Equal(new Sha("bbb222"), withContext.SourceSha);
            var stored = await Db(scope).CommentFixJobs.SingleAsync();
            // Completing the job with a patch path ends its active state.
            stored.Complete("/tmp/suggestion.patch", T0.AddMinutes(5));
            await Save(scope);
        }

        await using (var scope = store.Scope())
        {
            Assert.False(await Repo<ICommentFixJobRepository>(scope).HasActiveForCommentAsync(comment.Id));
            // ListForSyncAsync finds the pull request by repository and account.
            var synced = Assert.Single(await Repo<IPullRequestRepository>(scope).ListForSyncAsync(repository.Id, account.Id));
            await Repo<IPullRequestRepository>(scope).LoadCommentsAsync(synced);
            Assert.Equal("please rename", Assert.Single(synced.Comments).Body);

            var db = Db(scope);
            // Deleting the repository must also remove the pull request and the comment's fix job,
            // as the last scope checks.
            db.Repositories.Remove(await db.Repositories.SingleAsync());
            await Save(scope);
        }

        await using (var scope = store.Scope())
        {
            Assert.Null(await Repo<IPullRequestRepository>(scope).FindByExternalIdAsync(account.Id, "7"));
            Assert.Empty(await Db(scope).CommentFixJobs.ToListAsync());
        }
    }

    [Fact]
    public async Task Assigned_issues_keep_labels_images_and_ancestors()
    {
        await using var store = await PersistenceStore.InitializedAsync();
        var account = await AddAccountAsync(store);
        // A Jira issue with two labels, one image reference and one ancestor, for the seeded
        // account.
        var issue = AssignedIssue.FromProviderSnapshot(new IssueDto(
            ProviderKind.Jira, "APP-12", 12, "https://example.invalid/browse/APP-12", "Crash on save", "steps",
            "APP", "https://example.invalid/projects/APP", IssueState.Open, ["bug", "p1"], T0, T0,
            Images: [new IssueImageRef("https://example.invalid/a.png", "trace")],
            Ancestors: [new IssueAncestorRef("APP-1", "Epic", "https://example.invalid/browse/APP-1")]), account.Id, T0);

        await using (var scope = store.Scope())
        {
            Repo<IAssignedIssueRepository>(scope).Add(issue);
            await Save(scope);
        }

        await using (var scope = store.Scope())
        {
            var found = Assert.Single(await Repo<IAssignedIssueRepository>(scope).ListForAccountAsync(account.Id));
            Assert.Equal(["bug", "p1"], found.Labels);
            Assert.Equal("APP-1", Assert.Single(found.Ancestors).ExternalId);
            // Having an ancestor does not set ParentExternalId for this issue.
            Assert.Null(found.ParentExternalId);
            // The stored image gets a file name through a with copy, and the next scope reads that
            // name back.
            found.RecordImageDownloadPass([found.Images.Single() with { FileName = "a.png" }]);
            // Dismissed an hour on, which stamps DismissedAt.
            found.Dismiss(T0.AddHours(1));
            await Save(scope);
        }

        await using (var scope = store.Scope())
        {
            var found = await Repo<IAssignedIssueRepository>(scope).FindAsync(issue.Id);
            Assert.Equal("a.png", found!.Images.Single().FileName);
            Assert.NotNull(found.DismissedAt);
            Db(scope).AssignedIssues.Remove(found);
            await Save(scope);
        }

        await using (var scope = store.Scope())
            Assert.Null(await Repo<IAssignedIssueRepository>(scope).FindAsync(issue.Id));
    }

    [Fact]
    public async Task Folders_and_folder_sessions_round_trip_with_their_repo_links()
    {
        await using var store = await PersistenceStore.InitializedAsync();
        var folder = Folder.Add("/home/me/notes", "notes", null, T0);
        // A folder session with one attached repository link, baseline ccc333, pointing at a newly
        // generated repository id.
        var session = FolderSession.Begin(Guid.NewGuid(), folder.Id, "Tidy notes", "/data/sessions/s1",
            "claude", null, null, null, T0);
        var repositoryId = Guid.NewGuid();
        session.AttachRepository(new FolderSessionRepoSpec("docs", "/home/me/notes/docs", "/home/me/notes/docs/.git",
            "/data/sessions/s1/docs", "main", new Sha("ccc333"), "zensavex/s1", repositoryId, null));

        await using (var scope = store.Scope())
        {
            Repo<IFolderRepository>(scope).Add(folder);
            Repo<IFolderSessionRepository>(scope).Add(session);
            await Save(scope);
        }

        await using (var scope = store.Scope())
        {
            var found = await Repo<IFolderSessionRepository>(scope).FindBySessionKeyAsync(session.SessionKey);
            var link = Assert.Single(found!.RepoLinks);
            Assert.Equal(new Sha("ccc333"), link.BaselineCommit);
            var byPath = await Repo<IFolderSessionRepository>(scope)
                .FindRepoLinkForWorktreeAsync(Guid.NewGuid(), "/data/sessions/s1/docs");
            Assert.Equal(session.Id, byPath!.FolderSessionId);
            found.MarkReady(T0.AddMinutes(1));
            await Save(scope);
            // Recorded after the save through its own repository call. The summary in the next
            // scope reports this time, three minutes on.
            await Repo<IFolderRepository>(scope).RecordAgentActivityAsync(folder.Id, T0.AddMinutes(3));
        }

        await using (var scope = store.Scope())
        {
            // The folder summary lists the folder with its sessions and each session's repo links.
            var summary = Assert.Single(await scope.ServiceProvider.GetRequiredService<IFolderSessionQueries>().ListFoldersAsync());
            Assert.Equal(T0.AddMinutes(3), summary.LastAgentActivityAt);
            var listed = Assert.Single(summary.Sessions);
            Assert.Equal(FolderSessionState.Ready, listed.State);
            Assert.Equal("docs", Assert.Single(listed.Repos).SourceRelativePath);

            var sessions = Repo<IFolderSessionRepository>(scope);
            sessions.Remove((await sessions.FindAsync(session.Id))!);
            // The session and folder are removed in one save, and the link rows must go too, as
            // the last scope checks.
            Repo<IFolderRepository>(scope).Remove((await Repo<IFolderRepository>(scope).FindAsync(folder.Id))!);
            await Save(scope);
        }

        await using (var scope = store.Scope())
        {
            Assert.Empty(await Repo<IFolderRepository>(scope).ListAsync());
            Assert.Empty(await Repo<IFolderSessionRepository>(scope).ListForFolderAsync(folder.Id));
            Assert.Empty(await Db(scope).FolderSessionRepoLinks.ToListAsync());
        }
    }

    [Fact]
    public async Task Standalone_sessions_round_trip()
    {
        await using var store = await PersistenceStore.InitializedAsync();
        var id = Guid.NewGuid();
        // The session key comes from StandaloneSession.KeyFor on the id and also names the working
        // folder.
        var session = StandaloneSession.Start(id, $"/data/standalone/{StandaloneSession.KeyFor(id)}", "codex", null, null,
            "hello", T0);

        await using (var scope = store.Scope())
        {
            Repo<IStandaloneSessionRepository>(scope).Add(session);
            await Save(scope);
        }

        await using (var scope = store.Scope())
        {
            var found = await Repo<IStandaloneSessionRepository>(scope).FindBySessionKeyAsync(session.SessionKey);
            // Rename reports success, and the new name is what the listing returns.
            Assert.True(found!.Rename("Spike"));
            await Save(scope);
        }

        await using (var scope = store.Scope())
        {
            var repo = Repo<IStandaloneSessionRepository>(scope);
            var listed = Assert.Single(await repo.ListAsync());
            Assert.Equal("Spike", listed.DisplayName);
            repo.Remove(listed);
            await Save(scope);
        }

        await using (var scope = store.Scope())
            Assert.Null(await Repo<IStandaloneSessionRepository>(scope).FindAsync(id));
    }

    [Fact]
    public async Task Sync_problems_upsert_per_account_and_feed_and_clear()
    {
        await using var store = await PersistenceStore.InitializedAsync();
        var accountId = Guid.NewGuid();

        await using (var scope = store.Scope())
        {
            var problems = Repo<IAccountSyncProblemStore>(scope);
            // Two records share the account and the PullRequests feed, so the second replaces the
            // first. Its kind, TokenRefused, and its null retry time win, while the Tasks record
            // stays separate, leaving two rows.
            await problems.RecordAsync(accountId, AccountSyncFeed.PullRequests, AccountSyncProblemKind.RateLimited,
                "repos", T0, T0.AddMinutes(10));
            await problems.RecordAsync(accountId, AccountSyncFeed.PullRequests, AccountSyncProblemKind.TokenRefused,
                "repos", T0.AddMinutes(1), null);
            await problems.RecordAsync(accountId, AccountSyncFeed.Tasks, AccountSyncProblemKind.NoAccess, null, T0, null);

            var listed = await problems.ListAsync();
            Assert.Equal(2, listed.Count);
            var prFeed = listed.Single(p => p.Feed == AccountSyncFeed.PullRequests);
            Assert.Equal(AccountSyncProblemKind.TokenRefused, prFeed.Kind);
            Assert.Null(prFeed.RetryAt);

            // Clearing one feed leaves the account's other feed untouched.
            await problems.ClearAsync(accountId, AccountSyncFeed.PullRequests);
            Assert.Equal(AccountSyncFeed.Tasks, Assert.Single(await problems.ListAsync()).Feed);
        }
    }

    [Fact]
    public async Task Archived_notifications_keep_the_first_save_and_list_newest_first()
    {
        await using var store = await PersistenceStore.InitializedAsync();
        var first = new ArchivedAgentNotification
        {
            Id = Guid.NewGuid(), SessionKey = "a1b2c3d4", EventAt = T0, ArchivedAt = T0.AddMinutes(1),
            Title = "Done", Description = "agent finished", AgentName = "claude", WorkspacePath = "/work/wt1",
        };

        await using (var scope = store.Scope())
        {
            var archive = Repo<IArchivedAgentNotificationStore>(scope);
            await archive.SaveAsync(first);
            // Saving again under the same Id keeps the first record, so the title stays Done and
            // ArchivedAt stays at minute 1.
            await archive.SaveAsync(first with { Title = "changed" });
            // A new Id makes a second record, archived at minute 5 and marked failed.
            await archive.SaveAsync(first with { Id = Guid.NewGuid(), ArchivedAt = T0.AddMinutes(5), Failed = true });

            // Newest archive first, so the failed record from minute 5 leads.
            var listed = await archive.ListAsync();
            Assert.Equal(2, listed.Count);
            Assert.True(listed[0].Failed);
            Assert.Equal("Done", listed[1].Title);
            Assert.Equal(T0.AddMinutes(1), listed[1].ArchivedAt);
        }
    }

    [Fact]
    public async Task Ticket_refs_are_found_by_external_id_and_reported_with_the_rest()
    {
        await using var store = await PersistenceStore.InitializedAsync();
        var repository = await AddRepositoryAsync(store);
        await using (var scope = store.Scope())
        {
            // A Jira ticket ref APP-77 and a worktree on branch feature/app-77 of the seeded
            // repository give the report an issue key, a branch and a repository path.
            Repo<ITicketRefStore>(scope).Add(new TicketRef
            {
                Id = Guid.NewGuid(), Provider = TicketRefProvider.Jira, ExternalId = "APP-77", Title = "Secret plan",
                FetchedAt = T0,
            });
            Repo<IWorktreeRepository>(scope).Add(Worktree.Create(repository.Id, "/work/repo/.wt/app-77", "feature/app-77",
                null, WorktreePurpose.Agent, "main", null, null, "claude", "claude --resume", null, null, null, T0));
            await Save(scope);
        }

        await using (var scope = store.Scope())
        {
            var ticket = await Repo<ITicketRefStore>(scope).FindByExternalIdAsync("APP-77");
            Assert.Equal("Secret plan", ticket!.Title);

            var report = scope.ServiceProvider.GetRequiredService<IReportDataSource>();
            var literals = await report.ReadLiteralsAsync();
            // The report reads its literals from the stored rows and tags each by kind.
            Assert.Contains(literals.Values, l => l.Value == "APP-77" && l.Kind == ReportLiteralKind.IssueKey);
            Assert.Contains(literals.Values, l => l.Value == "feature/app-77" && l.Kind == ReportLiteralKind.Branch);
            Assert.Contains(literals.Values, l => l.Value == "/work/repo" && l.Kind == ReportLiteralKind.RepositoryPath);

            // One repository and one agent workspace are counted, and a database size is present.
            var counts = await report.ReadCountsAsync();
            Assert.Equal(1, counts.Repositories);
            Assert.Equal(1, counts.AgentWorkspaces);
            Assert.NotNull(counts.DatabaseBytes);
        }
    }

    /// <summary>
    /// Every helper resolves from the scope it is given, so a test's objects within one using block
    /// come from that scope.
    /// </summary>
    private static T Repo<T>(AsyncServiceScope scope) where T : notnull => scope.ServiceProvider.GetRequiredService<T>();

    private static ZensavexDbContext Db(AsyncServiceScope scope) => Repo<ZensavexDbContext>(scope);

    private static Task<int> Save(AsyncServiceScope scope) => Repo<IUnitOfWork>(scope).SaveChangesAsync();

    /// <summary>
    /// Seeds a repository with an origin remote in its own scope. The returned object carries the
    /// Id that worktrees and pull requests refer to.
    /// </summary>
    private static async Task<Repository> AddRepositoryAsync(PersistenceStore store)
    {
        var repository = new Repository
        {
            CanonicalPath = "/work/repo", GitDir = "/work/repo/.git", Fingerprint = "root-abc",
            RemotesJson = "[{\"Name\":\"origin\",\"FetchUrl\":\"https://example.invalid/acme/app.git\"}]",
        };
        await using var scope = store.Scope();
        Db(scope).Repositories.Add(repository);
        await Save(scope);
        return repository;
    }

    /// <summary>
    /// Seeds a GitHub account in its own scope. Inbox entries, pull requests and issues refer to
    /// the returned account's Id.
    /// </summary>
    private static async Task<IntegrationAccount> AddAccountAsync(PersistenceStore store)
    {
        var account = new IntegrationAccount
        {
            Provider = ProviderKind.GitHub, DisplayName = "Me", BaseUrl = "https://example.invalid", UserExternalId = "u1",
        };
        await using var scope = store.Scope();
        Db(scope).IntegrationAccounts.Add(account);
        await Save(scope);
        return account;
    }
}
