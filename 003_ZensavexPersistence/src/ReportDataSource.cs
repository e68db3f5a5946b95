/*
 * Collects the identifying strings held in the store (paths, branches, URLs, titles, logins,
 * account ids) into one deduplicated list of typed literals, alongside the raw settings JSON, and
 * separately gathers setup counts and the database's size on disk. ReadLiteralsAsync queries each
 * table for its newest rows, up to MaxPerQuery, and passes every column to a LiteralSet, which
 * trims values, drops blank or over-long ones and keeps each value-and-kind pair once, in the
 * order it was first added. Columns with many repeated values go through AddDistinctAsync instead,
 * which builds a projection expression at runtime so that grouping and ranking by latest timestamp
 * run in the database. ReadCountsAsync issues one COUNT per figure and adds a file-size
 * measurement. Both methods share the single injected context and await each query before starting
 * the next, because an EF Core context does not allow concurrent operations.
 */
using System.Text.Json;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace Zensavex.Persistence;

/// <summary>
/// Reads the report's literal set, setup counts, and database footprint from the store. Callers
/// only ever need counts out of a large table, so every one is a translated <c>COUNT</c> instead
/// of materializing the rows to count them.
/// </summary>
public sealed class ReportDataSource : IReportDataSource
{
    /// <summary>
    /// The one context used by every query below. No query is started while another is still
    /// pending on it.
    /// </summary>
    private readonly ZensavexDbContext _db;

    public ReportDataSource(ZensavexDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// A report of a heavily used install would otherwise hold an unbounded number of strings in
    /// memory: commands, prompts, and error text are open-ended, and the report only needs to be
    /// comprehensive, not complete. The newest values of each column are kept instead.
    /// </summary>
    internal const int MaxPerQuery = 5000;

    /// <summary>
    /// An upper bound on the length of a value worth redacting as a whole. Longer strings (a
    /// command with a multi-kilobyte pasted prompt, a long tool argument) are not kept: doing
    /// so held far too much in memory per report, and redacting them exactly was never possible
    /// anyway. Short sensitive literals - the ones this report exists for - still are.
    /// </summary>
    internal const int MaxValueLength = 512;

    /// <summary>
    /// The order of the blocks below sets the order of the returned list, because LiteralSet keeps
    /// values in first-added order. Deduplication is per value and kind: "main" added as a Branch
    /// from a repository and again from a worktree gives one entry, while a string seen once as a
    /// RemoteName and once as a Branch gives two.
    /// </summary>
    public async Task<ReportLiterals> ReadLiteralsAsync(CancellationToken cancellationToken = default)
    {
        var values = new LiteralSet();

        // Rows are ordered by LastSeenAt newest first, with Id breaking ties, so the cap keeps a
        // repeatable set of the most recently seen repositories. Projecting to an anonymous type
        // reads only the four columns it needs.
        var repositories = await _db.Repositories.AsNoTracking()
            .OrderByDescending(r => r.LastSeenAt)
            .ThenBy(r => r.Id)
            .Select(r => new { r.CanonicalPath, r.GitDir, r.DefaultBranch, r.RemotesJson })
            .Take(MaxPerQuery)
            .ToListAsync(cancellationToken);
        foreach (var repository in repositories)
        {
            values.Add(repository.CanonicalPath, ReportLiteralKind.RepositoryPath);
            values.Add(repository.GitDir, ReportLiteralKind.RepositoryPath);
            values.Add(repository.DefaultBranch, ReportLiteralKind.Branch);
            // ParseRemotes returns an empty list for a blank or malformed RemotesJson, so one bad
            // row adds no remotes and does not abort the report. The fetch URL and the push URL
            // are added separately, and when they are equal they collapse into one RemoteUrl
            // entry.
            foreach (var remote in ParseRemotes(repository.RemotesJson))
            {
                values.Add(remote.Name, ReportLiteralKind.RemoteName);
                values.Add(remote.FetchUrl, ReportLiteralKind.RemoteUrl);
                values.Add(remote.PushUrl, ReportLiteralKind.RemoteUrl);
            }
        }

        // Only seven text columns are projected. Entity tracking is off, as in every query here,
        // because the rows are read once and then discarded.
        var worktrees = await _db.Worktrees.AsNoTracking()
            .OrderByDescending(w => w.LastActivityAt)
            .Select(w => new
            {
                w.Path,
                w.BranchName,
                w.BaseBranch,
                w.HarnessCommand,
                w.SourceIssueUrl,
                w.SourceIssueTitle,
                w.CloudSessionUrl,
            })
            .Take(MaxPerQuery)
            .ToListAsync(cancellationToken);
        foreach (var worktree in worktrees)
        {
            values.Add(worktree.Path, ReportLiteralKind.WorktreePath);
            values.Add(worktree.BranchName, ReportLiteralKind.Branch);
            values.Add(worktree.BaseBranch, ReportLiteralKind.Branch);
            // A harness command can be very long; LiteralSet drops it when it is longer than
            // MaxValueLength after trimming.
            values.Add(worktree.HarnessCommand, ReportLiteralKind.Command);
            values.Add(worktree.SourceIssueUrl, ReportLiteralKind.WebUrl);
            values.Add(worktree.SourceIssueTitle, ReportLiteralKind.Title);
            values.Add(worktree.CloudSessionUrl, ReportLiteralKind.WebUrl);
        }

        var branches = await _db.Branches.AsNoTracking()
            .OrderByDescending(b => b.LastFetchedAt)
            .ThenBy(b => b.Id)
            .Select(b => new { b.Name, b.Upstream, b.RemoteName })
            .Take(MaxPerQuery)
            .ToListAsync(cancellationToken);
        foreach (var branch in branches)
        {
            values.Add(branch.Name, ReportLiteralKind.Branch);
            values.Add(branch.Upstream, ReportLiteralKind.Branch);
            values.Add(branch.RemoteName, ReportLiteralKind.RemoteName);
        }

        // Ticket ExternalIds are filed under the same IssueKey kind as assigned issue ids further
        // down, so a key found in both places appears once.
        var ticketRefs = await _db.TicketRefs.AsNoTracking()
            .OrderByDescending(t => t.FetchedAt)
            .ThenBy(t => t.Id)
            .Select(t => new { t.ExternalId, t.Url, t.Title })
            .Take(MaxPerQuery)
            .ToListAsync(cancellationToken);
        foreach (var ticket in ticketRefs)
        {
            values.Add(ticket.ExternalId, ReportLiteralKind.IssueKey);
            values.Add(ticket.Url, ReportLiteralKind.WebUrl);
            values.Add(ticket.Title, ReportLiteralKind.Title);
        }

        // The signed-in provider account is the highest-privacy row in the database: it is never
        // safe to put in a bug report because it identifies the person running the app, even when
        // it appears nowhere else.
        var accounts = await _db.IntegrationAccounts.AsNoTracking()
            .Select(a => new
            {
                a.BaseUrl,
                a.UserLogin,
                a.UserEmail,
                a.DisplayName,
                a.UserExternalId,
            })
            .ToListAsync(cancellationToken);
        // This query has no Take, so every account row is read, and each identity field is added
        // under its own kind.
        foreach (var account in accounts)
        {
            values.Add(account.BaseUrl, ReportLiteralKind.ServerUrl);
            values.Add(account.UserLogin, ReportLiteralKind.Login);
            values.Add(account.UserEmail, ReportLiteralKind.Email);
            values.Add(account.DisplayName, ReportLiteralKind.DisplayName);
            values.Add(account.UserExternalId, ReportLiteralKind.UserId);
        }

        var pullRequests = await _db.PullRequests.AsNoTracking()
            .OrderByDescending(p => p.LastSyncedAt)
            .Select(p => new { p.SourceBranch, p.TargetBranch, p.Title, p.ExternalUrl })
            .Take(MaxPerQuery)
            .ToListAsync(cancellationToken);
        foreach (var pullRequest in pullRequests)
        {
            values.Add(pullRequest.SourceBranch, ReportLiteralKind.Branch);
            values.Add(pullRequest.TargetBranch, ReportLiteralKind.Branch);
            values.Add(pullRequest.Title, ReportLiteralKind.Title);
            values.Add(pullRequest.ExternalUrl, ReportLiteralKind.WebUrl);
        }

        // Authors are ranked by the newest LastSyncedAt among their pull requests, so someone with
        // many PRs takes only one place under the cap.
        await AddDistinctAsync(
            values,
            _db.PullRequests,
            p => p.AuthorExternalId,
            p => p.LastSyncedAt,
            ReportLiteralKind.UserId,
            cancellationToken);

        // Comments are the open-ended free text in the app, so only the most recent distinct
        // values of each column are read.
        var pullRequestComments = _db.PullRequestComments;
        await AddDistinctAsync(
            values,
            pullRequestComments,
            c => c.AuthorLogin,
            c => c.UpdatedAt,
            ReportLiteralKind.Login,
            cancellationToken);
        await AddDistinctAsync(
            values,
            pullRequestComments,
            c => c.AuthorExternalId,
            c => c.UpdatedAt,
            ReportLiteralKind.UserId,
            cancellationToken);
        // File paths from review comments are distinct values too, so a file commented on many
        // times is read once.
        await AddDistinctAsync(
            values,
            pullRequestComments,
            c => c.FilePath,
            c => c.UpdatedAt,
            ReportLiteralKind.FilePath,
            cancellationToken);

        // Assigned issues are capped at the MaxPerQuery most recently synced. Their ancestor
        // chains are read along with each row.
        var issues = await _db.AssignedIssues.AsNoTracking()
            .OrderByDescending(i => i.LastSyncedAt)
            .Select(i => new
            {
                i.ExternalId,
                i.ParentExternalId,
                i.RepositoryName,
                i.ParentRepositoryName,
                i.RepositoryUrl,
                i.ExternalUrl,
                i.Title,
                i.Ancestors,
            })
            .Take(MaxPerQuery)
            .ToListAsync(cancellationToken);
        foreach (var issue in issues)
        {
            values.Add(issue.ExternalId, ReportLiteralKind.IssueKey);
            values.Add(issue.ParentExternalId, ReportLiteralKind.IssueKey);
            values.Add(issue.RepositoryName, ReportLiteralKind.RepositoryName);
            values.Add(issue.ParentRepositoryName, ReportLiteralKind.RepositoryName);
            values.Add(issue.RepositoryUrl, ReportLiteralKind.RepositoryUrl);
            values.Add(issue.ExternalUrl, ReportLiteralKind.WebUrl);
            values.Add(issue.Title, ReportLiteralKind.Title);
            // Ancestors can be null, and the null-coalescing turns that into an empty collection.
            // Each ancestor adds the same kinds of literal as the issue itself.
            foreach (var ancestor in issue.Ancestors ?? [])
            {
                values.Add(ancestor.ExternalId, ReportLiteralKind.IssueKey);
                values.Add(ancestor.Title, ReportLiteralKind.Title);
                values.Add(ancestor.ExternalUrl, ReportLiteralKind.WebUrl);
                values.Add(ancestor.RepositoryName, ReportLiteralKind.RepositoryName);
            }
        }

        // Inbox pull requests carry their own repository remote URL and name, because they can
        // come from repositories that are not registered locally.
        var inbox = await _db.InboxPullRequests.AsNoTracking()
            .OrderByDescending(p => p.LastSyncedAt)
            .Select(p => new
            {
                p.RepositoryRemoteUrl,
                p.RepositoryName,
                p.SourceBranch,
                p.TargetBranch,
                p.Title,
                p.ExternalUrl,
            })
            .Take(MaxPerQuery)
            .ToListAsync(cancellationToken);
        foreach (var pullRequest in inbox)
        {
            values.Add(pullRequest.RepositoryRemoteUrl, ReportLiteralKind.RepositoryUrl);
            values.Add(pullRequest.RepositoryName, ReportLiteralKind.RepositoryName);
            values.Add(pullRequest.SourceBranch, ReportLiteralKind.Branch);
            values.Add(pullRequest.TargetBranch, ReportLiteralKind.Branch);
            values.Add(pullRequest.Title, ReportLiteralKind.Title);
            values.Add(pullRequest.ExternalUrl, ReportLiteralKind.WebUrl);
        }

        // The four distinct lookups on the inbox table each rank by LastSyncedAt, and each fills
        // its own cap of MaxPerQuery values.
        await AddDistinctAsync(
            values,
            _db.InboxPullRequests,
            p => p.AuthorLogin,
            p => p.LastSyncedAt,
            ReportLiteralKind.Login,
            cancellationToken);
        await AddDistinctAsync(
            values,
            _db.InboxPullRequests,
            p => p.AuthorExternalId,
            p => p.LastSyncedAt,
            ReportLiteralKind.UserId,
            cancellationToken);

        // The terminal actor is whichever person last merged or closed the PR, so it exists only
        // after the PR has ended.
        await AddDistinctAsync(
            values,
            _db.InboxPullRequests,
            p => p.TerminalActorLogin,
            p => p.LastSyncedAt,
            ReportLiteralKind.Login,
            cancellationToken);
        await AddDistinctAsync(
            values,
            _db.InboxPullRequests,
            p => p.TerminalActorExternalId,
            p => p.LastSyncedAt,
            ReportLiteralKind.UserId,
            cancellationToken);

        // Reviews are ranked by when they were submitted. Comments and events below use UpdatedAt
        // and OccurredAt.
        var inboxReviews = _db.InboxPullRequestReviews;
        await AddDistinctAsync(
            values,
            inboxReviews,
            r => r.AuthorLogin,
            r => r.SubmittedAt,
            ReportLiteralKind.Login,
            cancellationToken);
        await AddDistinctAsync(
            values,
            inboxReviews,
            r => r.AuthorExternalId,
            r => r.SubmittedAt,
            ReportLiteralKind.UserId,
            cancellationToken);

        var inboxComments = _db.InboxPullRequestComments;
        await AddDistinctAsync(
            values,
            inboxComments,
            c => c.AuthorLogin,
            c => c.UpdatedAt,
            ReportLiteralKind.Login,
            cancellationToken);
        await AddDistinctAsync(
            values,
            inboxComments,
            c => c.AuthorExternalId,
            c => c.UpdatedAt,
            ReportLiteralKind.UserId,
            cancellationToken);
        await AddDistinctAsync(
            values,
            inboxComments,
            c => c.FilePath,
            c => c.UpdatedAt,
            ReportLiteralKind.FilePath,
            cancellationToken);

        // Timeline events record their actor's login at the time it happened and the branch they
        // refer to.
        var inboxEvents = _db.InboxPullRequestEvents;
        // Actor login, actor id and branch each need their own query, because AddDistinctAsync
        // groups a single column at a time.
        await AddDistinctAsync(
            values,
            inboxEvents,
            e => e.ActorLogin,
            e => e.OccurredAt,
            ReportLiteralKind.Login,
            cancellationToken);
        await AddDistinctAsync(
            values,
            inboxEvents,
            e => e.ActorExternalId,
            e => e.OccurredAt,
            ReportLiteralKind.UserId,
            cancellationToken);
        await AddDistinctAsync(
            values,
            inboxEvents,
            e => e.BranchName,
            e => e.OccurredAt,
            ReportLiteralKind.Branch,
            cancellationToken);

        // Only the workspace path of each archived notification is read, and it is filed as a
        // WorktreePath.
        var archived = await _db.ArchivedAgentNotifications.AsNoTracking()
            .OrderByDescending(a => a.ArchivedAt)
            .Select(a => a.WorkspacePath)
            .Take(MaxPerQuery)
            .ToListAsync(cancellationToken);
        foreach (var path in archived)
        {
            values.Add(path, ReportLiteralKind.WorktreePath);
        }

        // Folder roots go under RepositoryPath and display names under RepositoryName, so they
        // merge with identical values from repositories and issues.
        var folders = await _db.Folders.AsNoTracking()
            .OrderByDescending(f => f.AddedAt)
            .ThenBy(f => f.Id)
            .Select(f => new { f.SourceRoot, f.InsideRepositoryRoot, f.DisplayName })
            .Take(MaxPerQuery)
            .ToListAsync(cancellationToken);
        foreach (var folder in folders)
        {
            values.Add(folder.SourceRoot, ReportLiteralKind.RepositoryPath);
            values.Add(folder.InsideRepositoryRoot, ReportLiteralKind.RepositoryPath);
            values.Add(folder.DisplayName, ReportLiteralKind.RepositoryName);
        }

        var sessions = await _db.FolderSessions.AsNoTracking()
            .OrderByDescending(s => s.CreatedAt)
            .ThenBy(s => s.Id)
            .Select(s => new { s.WorkspaceRoot, s.DisplayName, s.HarnessCommand })
            .Take(MaxPerQuery)
            .ToListAsync(cancellationToken);
        foreach (var session in sessions)
        {
            values.Add(session.WorkspaceRoot, ReportLiteralKind.WorktreePath);
            values.Add(session.DisplayName, ReportLiteralKind.RepositoryName);
            values.Add(session.HarnessCommand, ReportLiteralKind.Command);
        }

        // Ordering by the owning session's CreatedAt goes through the navigation property, which
        // the query turns into a join. Id breaks ties, so the cap is repeatable.
        var links = await _db.FolderSessionRepoLinks.AsNoTracking()
            .OrderByDescending(l => l.FolderSession.CreatedAt)
            .ThenBy(l => l.Id)
            .Select(l => new
            {
                l.SourceRepositoryPath,
                l.CommonGitDir,
                l.SessionWorktreePath,
                l.SourceBranch,
                l.SessionBranch,
                l.SourceRelativePath,
            })
            .Take(MaxPerQuery)
            .ToListAsync(cancellationToken);
        foreach (var link in links)
        {
            values.Add(link.SourceRepositoryPath, ReportLiteralKind.RepositoryPath);
            values.Add(link.CommonGitDir, ReportLiteralKind.RepositoryPath);
            values.Add(link.SessionWorktreePath, ReportLiteralKind.WorktreePath);
            values.Add(link.SourceBranch, ReportLiteralKind.Branch);
            values.Add(link.SessionBranch, ReportLiteralKind.Branch);
            values.Add(link.SourceRelativePath, ReportLiteralKind.FilePath);
        }

        // Settings bypass LiteralSet: every key and its raw JSON value is read with no cap,
        // trimming or length limit.
        var settings = await _db.Settings.AsNoTracking()
            .Select(s => new { s.Key, s.ValueJson })
            .ToListAsync(cancellationToken);
        var settingValues = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var setting in settings)
        {
            // The indexer is used rather than Add, so a repeated key keeps the last row read
            // instead of throwing.
            settingValues[setting.Key] = setting.ValueJson;
        }

        // The list passed here is LiteralSet's own internal list, not a copy.
        return new ReportLiterals(values.ToList(), settingValues);
    }

    /// <summary>
    /// Each figure is a separate round trip, awaited in turn. Accounts are projected to provider,
    /// status and base URL only, with no login or email.
    /// </summary>
    public async Task<SetupCounts> ReadCountsAsync(CancellationToken cancellationToken = default)
    {
        var repositories = await _db.Repositories.CountAsync(cancellationToken);
        var worktrees = await _db.Worktrees.CountAsync(cancellationToken);
        // A worktree counts as tracked if its purpose is Agent or any harness kind is set. One
        // that meets both conditions is still counted once.
        var trackedWorktrees =
            await _db.Worktrees.CountAsync(w => w.Purpose == WorktreePurpose.Agent || w.HarnessKind != null, cancellationToken);
        // Drafts are counted together with open pull requests.
        var pullRequests = await _db.PullRequests.CountAsync(
            p => p.State == PullRequestState.Open || p.State == PullRequestState.Draft,
            cancellationToken);
        // An inbox pull request is counted as unread while RetiredAt is null.
        var unreadInbox = await _db.InboxPullRequests.CountAsync(p => p.RetiredAt == null, cancellationToken);
        var openIssues =
            await _db.AssignedIssues.CountAsync(i => i.State == IssueState.Open, cancellationToken);
        var folders = await _db.Folders.CountAsync(cancellationToken);
        var sessions = await _db.FolderSessions.CountAsync(cancellationToken);
        var accounts = await _db.IntegrationAccounts.AsNoTracking()
            .Select(a => new SetupAccount(a.Provider, a.Status, a.BaseUrl))
            .ToListAsync(cancellationToken);

        // The last argument is null when the database has no file that can be measured.
        return new SetupCounts(
            repositories,
            worktrees,
            trackedWorktrees,
            pullRequests,
            unreadInbox,
            openIssues,
            folders,
            sessions,
            accounts,
            DatabaseBytes());
    }

    /// <summary>
    /// Adds the distinct non-empty values of one column, ranked by the newest timestamp seen for
    /// each value, up to MaxPerQuery of them. The column and time lambdas come in with separate
    /// parameters and must be merged into a single projection lambda.
    /// </summary>
    private static async Task AddDistinctAsync<T>(
        LiteralSet values,
        IQueryable<T> rows,
        System.Linq.Expressions.Expression<Func<T, string>> column,
        System.Linq.Expressions.Expression<Func<T, DateTime>> time,
        ReportLiteralKind kind,
        CancellationToken cancellationToken)
        where T : class
    {
        // Both lambda bodies are rewritten against this one parameter, because a lambda whose body
        // refers to a parameter it does not declare cannot be compiled or translated.
        var parameter = System.Linq.Expressions.Expression.Parameter(typeof(T), "row");
        // Builds row => new ValueAt { Value = column body, At = time body } as an expression tree,
        // so the provider can turn it into SQL columns instead of needing whole rows in memory.
        var select = System.Linq
            .Expressions
            .Expression
            .Lambda<Func<T, ValueAt>>(
                System.Linq
                    .Expressions
                    .Expression
                    .MemberInit(
                        System.Linq.Expressions.Expression.New(typeof(ValueAt)),
                        System.Linq.Expressions.Expression.Bind(
                            typeof(ValueAt).GetProperty(nameof(ValueAt.Value))!,
                            ReplaceParameter(column, parameter)),
                        System.Linq.Expressions.Expression.Bind(
                            typeof(ValueAt).GetProperty(nameof(ValueAt.At))!,
                            ReplaceParameter(time, parameter))),
                parameter);

        // Null and empty values are filtered in SQL, while whitespace-only values still arrive
        // here and are dropped by LiteralSet. Example: "alice" on rows at times 3 and 5 and "bob"
        // at time 4 become groups with maxima 5 and 4, so "alice" comes first. Values over
        // MaxValueLength still use up places under the cap before LiteralSet rejects them, so
        // fewer than MaxPerQuery values may be added.
        var recent = await rows.AsNoTracking()
            .Select(select)
            .Where(v => v.Value != null && v.Value != "")
            .GroupBy(v => v.Value!)
            .OrderByDescending(g => g.Max(v => v.At))
            .Select(g => g.Key)
            .Take(MaxPerQuery)
            .ToListAsync(cancellationToken);

        // The keys arrive newest first and are added in that order.
        foreach (var value in recent)
        {
            values.Add(value, kind);
        }
    }

    /// <summary>
    /// Returns the lambda's body with its first parameter replaced. Every lambda passed in here
    /// takes exactly one parameter.
    /// </summary>
    private static System.Linq.Expressions.Expression ReplaceParameter(
        System.Linq.Expressions.LambdaExpression lambda, System.Linq.Expressions.ParameterExpression parameter)
    {
        return new ParameterSwap(lambda.Parameters[0], parameter).Visit(lambda.Body);
    }

    /// <summary>
    /// Rewrites an expression tree, replacing one specific parameter node and leaving every other
    /// node as it is.
    /// </summary>
    private sealed class ParameterSwap : System.Linq.Expressions.ExpressionVisitor
    {
        private readonly System.Linq.Expressions.ParameterExpression _from;
        private readonly System.Linq.Expressions.ParameterExpression _to;

        public ParameterSwap(System.Linq.Expressions.ParameterExpression from, System.Linq.Expressions.ParameterExpression to)
        {
            _from = from;
            _to = to;
        }

        protected override System.Linq.Expressions.Expression VisitParameter(
            System.Linq.Expressions.ParameterExpression node)
        {
            // The comparison is by reference, so only the exact parameter object from the source
            // lambda is swapped. A different parameter that happens to share its name is left
            // alone.
            return node == _from ? _to : node;
        }
    }

    /// <summary>
    /// Has a parameterless constructor and settable properties, because the MemberInit bindings
    /// built above target these properties. Value is nullable because the column can hold null in
    /// the database even though the lambda's type is string.
    /// </summary>
    private sealed class ValueAt
    {
        public string? Value { get; set; }
        public DateTime At { get; set; }
    }

    /// <summary>
    /// Collects trimmed, non-blank literals of a bounded length, each value and kind only once,
    /// in the order they were first added.
    /// </summary>
    private sealed class LiteralSet
    {
        /// <summary>
        /// Tuple equality uses string's default comparison, which is ordinal and case-sensitive, so
        /// "Main" and "main" are both kept.
        /// </summary>
        private readonly HashSet<(string, ReportLiteralKind)> _seen = new();
        private readonly List<ReportLiteral> _values = new();

        public void Add(string? value, ReportLiteralKind kind)
        {
            // Null, empty and whitespace-only values are dropped before anything else is checked.
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            var trimmed = value.Trim();
            // The length is checked after trimming: 515 characters including four surrounding
            // spaces trims to 511 and is kept, while 513 characters with no padding is dropped.
            if (trimmed.Length > MaxValueLength)
            {
                return;
            }

            // HashSet.Add returns false for a pair already seen, so only the first occurrence
            // reaches the list and keeps its position.
            if (_seen.Add((trimmed, kind)))
            {
                _values.Add(new ReportLiteral(trimmed, kind));
            }
        }

        /// <summary>
        /// Returns the live list itself, so anything added later would also show up through it.
        /// </summary>
        public List<ReportLiteral> ToList()
        {
            return _values;
        }
    }

    /// <summary>
    /// The database's on-disk footprint, including the WAL file, or null when there is no file to
    /// measure (for example an in-memory database).
    /// </summary>
    private long? DatabaseBytes()
    {
        // Any failure to reach the connection or read file sizes becomes null, so the counts are
        // still returned without a size.
        try
        {
            // The connection's DataSource is treated as a file path; a relative path is resolved
            // against the current directory by File.Exists.
            var source = _db.Database.GetDbConnection().DataSource;
            // A blank data source, or one that is not an existing file, has nothing to measure.
            if (string.IsNullOrWhiteSpace(source) || !File.Exists(source))
            {
                return null;
            }

            var total = new FileInfo(source).Length;
            var wal = source + "-wal";
            // A file with the -wal suffix beside the database is included only when it exists. No
            // other companion file is counted.
            if (File.Exists(wal))
            {
                total += new FileInfo(wal).Length;
            }

            return total;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Shared across calls so the options are built once. Case-insensitive matching lets JSON
    /// property names match GitRemote's properties regardless of case.
    /// </summary>
    private static readonly JsonSerializerOptions RemotesJsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Turns the stored remotes JSON into a list, never returning null. A blank input gives an
    /// empty list without attempting to parse.
    /// </summary>
    private static IReadOnlyList<GitRemote> ParseRemotes(string? remotesJson)
    {
        if (string.IsNullOrWhiteSpace(remotesJson))
        {
            return [];
        }

        try
        {
            // The literal JSON null deserializes to null and becomes an empty list through the ??.
            // Null array elements are filtered out. Only JsonException is caught, so other
            // exceptions from the serializer propagate.
            return JsonSerializer.Deserialize<List<GitRemote>>(remotesJson, RemotesJsonOptions)
                ?.Where(r => r != null)
                .ToList()
                   ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }
}
