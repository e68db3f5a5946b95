/*
 * Maps the domain entities onto an EF Core model: one DbSet accessor per entity, a convention that
 * turns every Sha into text, and per-entity rules for table names, indexes, relationships, backing
 * fields and optional columns. The model is built once from ConfigureConventions and then
 * OnModelCreating, and the private helpers at the end supply the JSON list conversion used for two
 * AssignedIssue columns. The database provider and connection are not chosen here; they arrive
 * through the options passed to the constructor.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Zensavex.Domain.Entities;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Persistence;

/// <summary>
/// The application's SQLite store. Tables are snake_case plurals (the names the raw SQL in
/// this project uses), columns keep the entities' property names. Entities keep their state in
/// private fields behind init-only properties; EF reads and writes those fields.
/// </summary>
public class ZensavexDbContext : DbContext
{
    /// <summary>
    /// Takes its provider and connection from the supplied options, so whoever registers or creates
    /// the context decides where the data lives.
    /// </summary>
    public ZensavexDbContext(DbContextOptions<ZensavexDbContext> options)
        : base(options)
    {
    }

    /// <summary>
    /// Each accessor calls Set&lt;T&gt;() on every read instead of holding a field, and having no
    /// setter leaves EF nothing to assign when the context is created.
    /// </summary>
    public DbSet<Repository> Repositories => Set<Repository>();
    public DbSet<Worktree> Worktrees => Set<Worktree>();
    public DbSet<Branch> Branches => Set<Branch>();
    public DbSet<TicketRef> TicketRefs => Set<TicketRef>();
    public DbSet<IntegrationAccount> IntegrationAccounts => Set<IntegrationAccount>();
    public DbSet<AccountSyncProblem> AccountSyncProblems => Set<AccountSyncProblem>();
    public DbSet<PullRequest> PullRequests => Set<PullRequest>();
    public DbSet<PullRequestComment> PullRequestComments => Set<PullRequestComment>();
    public DbSet<CommentFixJob> CommentFixJobs => Set<CommentFixJob>();
    public DbSet<InboxPullRequest> InboxPullRequests => Set<InboxPullRequest>();
    public DbSet<InboxPullRequestCheck> InboxPullRequestChecks => Set<InboxPullRequestCheck>();
    public DbSet<InboxPullRequestComment> InboxPullRequestComments => Set<InboxPullRequestComment>();
    public DbSet<InboxPullRequestEvent> InboxPullRequestEvents => Set<InboxPullRequestEvent>();
    public DbSet<InboxPullRequestReview> InboxPullRequestReviews => Set<InboxPullRequestReview>();
    public DbSet<AssignedIssue> AssignedIssues => Set<AssignedIssue>();
    public DbSet<Folder> Folders => Set<Folder>();
    public DbSet<FolderSession> FolderSessions => Set<FolderSession>();
    public DbSet<FolderSessionRepoLink> FolderSessionRepoLinks => Set<FolderSessionRepoLink>();
    public DbSet<StandaloneSession> StandaloneSessions => Set<StandaloneSession>();
    public DbSet<ArchivedAgentNotification> ArchivedAgentNotifications => Set<ArchivedAgentNotification>();
    public DbSet<Setting> Settings => Set<Setting>();

    /// <summary>
    /// Runs before OnModelCreating and reaches every Sha property on every entity, so no entity
    /// below needs its own HasConversion for commit ids.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        // A commit id is stored as its hex text; Sha? columns are nullable TEXT.
        configurationBuilder.Properties<Sha>().HaveConversion<ShaConverter>();
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Setting>(b =>
        {
            b.ToTable("settings");
            // Settings are keyed by their string key, not a generated id; SQLite does not enforce
            // the 200 length, so it only shapes the model.
            b.HasKey(s => s.Key);
            b.Property(s => s.Key).HasMaxLength(200);
        });

        modelBuilder.Entity<Repository>(b =>
        {
            b.ToTable("repositories");
            // Both indexes are non-unique, so the database itself lets two repositories share a
            // path or a fingerprint.
            b.HasIndex(r => r.CanonicalPath);
            b.HasIndex(r => r.Fingerprint);
            // Worktrees and branches are configured from this side, which is why their own blocks
            // below only set a table name or index.
            b.HasMany(r => r.Worktrees).WithOne(w => w.Repository).HasForeignKey(w => w.RepositoryId);
            b.HasMany(r => r.Branches).WithOne(x => x.Repository).HasForeignKey(x => x.RepositoryId);
        });

        modelBuilder.Entity<Worktree>(b =>
        {
            b.ToTable("worktrees");
            b.HasIndex(w => w.Path);
            // WithMany() with no argument means a TicketRef keeps no list of worktrees; with
            // SetNull, deleting the referenced row leaves the worktree and clears its TicketRefId.
            b.HasOne(w => w.TicketRef).WithMany().HasForeignKey(w => w.TicketRefId)
                .OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<Branch>(b => b.ToTable("branches"));

        modelBuilder.Entity<TicketRef>(b =>
        {
            b.ToTable("ticket_refs");
            b.HasIndex(t => t.ExternalId);
        });

        modelBuilder.Entity<IntegrationAccount>(b => b.ToTable("integration_accounts"));

        modelBuilder.Entity<AccountSyncProblem>(b =>
        {
            b.ToTable("account_sync_problems");
            // One row per (account, feed): AccountSyncProblemStore's upsert conflicts on it.
            b.HasIndex(p => new { p.IntegrationAccountId, p.Feed }).IsUnique();
        });

        modelBuilder.Entity<PullRequest>(b =>
        {
            b.ToTable("pull_requests");
            // The leading IntegrationAccountId column lets this index also serve lookups by
            // account alone; neither index is unique.
            b.HasIndex(p => new { p.IntegrationAccountId, p.ExternalId });
            b.HasIndex(p => new { p.RepositoryId, p.IntegrationAccountId });
            b.HasOne(p => p.Repository).WithMany().HasForeignKey(p => p.RepositoryId);
            b.HasOne(p => p.IntegrationAccount).WithMany().HasForeignKey(p => p.IntegrationAccountId);
            b.HasMany(p => p.Comments).WithOne(c => c.PullRequest).HasForeignKey(c => c.PullRequestId);
            // The field name is a plain string, so renaming the private list in the entity makes
            // model building fail when the context is first used.
            b.Navigation(p => p.Comments).HasField("_comments");
            // The entity says the body stays null until a snapshot sets it.
            b.Property(p => p.Body).IsRequired(false);
        });

        modelBuilder.Entity<PullRequestComment>(b =>
        {
            b.ToTable("pull_request_comments");
            // Lets a comment be stored without a known author login.
            b.Property(c => c.AuthorLogin).IsRequired(false);
            b.HasMany(c => c.FixJobs).WithOne(j => j.Comment).HasForeignKey(j => j.PullRequestCommentId);
        });

        modelBuilder.Entity<CommentFixJob>(b =>
        {
            b.ToTable("comment_fix_jobs");
            // A queued job has neither a suggestion nor an error yet.
            b.Property(j => j.SuggestionPath).IsRequired(false);
            b.Property(j => j.ErrorMessage).IsRequired(false);
        });

        modelBuilder.Entity<InboxPullRequest>(b =>
        {
            b.ToTable("inbox_pull_requests");
            b.HasIndex(p => new { p.IntegrationAccountId, p.Reason });
            b.HasIndex(p => new { p.Provider, p.ExternalId });
            b.HasOne(p => p.IntegrationAccount).WithMany().HasForeignKey(p => p.IntegrationAccountId);
            b.HasMany(p => p.Reviews).WithOne(r => r.InboxPullRequest).HasForeignKey(r => r.InboxPullRequestId);
            b.HasMany(p => p.Comments).WithOne(c => c.InboxPullRequest).HasForeignKey(c => c.InboxPullRequestId);
            b.HasMany(p => p.Checks).WithOne(c => c.InboxPullRequest).HasForeignKey(c => c.InboxPullRequestId);
            b.HasMany(p => p.Events).WithOne(e => e.InboxPullRequest).HasForeignKey(e => e.InboxPullRequestId);
            // All four names must match private fields on InboxPullRequest, which EF fills when it
            // loads the child rows.
            b.Navigation(p => p.Reviews).HasField("_reviews");
            b.Navigation(p => p.Comments).HasField("_comments");
            b.Navigation(p => p.Checks).HasField("_checks");
            b.Navigation(p => p.Events).HasField("_events");
        });

        modelBuilder.Entity<InboxPullRequestCheck>(b => b.ToTable("inbox_pull_request_checks"));
        modelBuilder.Entity<InboxPullRequestComment>(b => b.ToTable("inbox_pull_request_comments"));
        modelBuilder.Entity<InboxPullRequestEvent>(b => b.ToTable("inbox_pull_request_events"));
        modelBuilder.Entity<InboxPullRequestReview>(b => b.ToTable("inbox_pull_request_reviews"));

        modelBuilder.Entity<AssignedIssue>(b =>
        {
            b.ToTable("assigned_issues");
            b.HasIndex(i => i.ExternalId);
            b.HasOne(i => i.IntegrationAccount).WithMany().HasForeignKey(i => i.IntegrationAccountId);
            // The comparer is needed because both lists are edited in place: adding an IssueImage
            // to Images keeps the same List object, and without the comparer EF would see no
            // change and not save the column.
            b.Property(i => i.Images).HasConversion(JsonListConverter<IssueImage>(), JsonListComparer<IssueImage>());
            b.Property(i => i.Ancestors).HasConversion(JsonListConverter<IssueAncestor>(), JsonListComparer<IssueAncestor>());
            // Provider fields that a snapshot may leave null (no parent, no issue type).
            b.Property(i => i.Body).IsRequired(false);
            b.Property(i => i.StatusName).IsRequired(false);
            b.Property(i => i.IssueType).IsRequired(false);
            b.Property(i => i.ParentExternalId).IsRequired(false);
            b.Property(i => i.ParentRepositoryName).IsRequired(false);
        });

        modelBuilder.Entity<Folder>(b => b.ToTable("folders"));

        modelBuilder.Entity<FolderSession>(b =>
        {
            b.ToTable("folder_sessions");
            b.HasIndex(s => s.FolderId);
            b.HasIndex(s => s.SessionKey);
            // The ! only silences the nullable warning in the lambda; it does not change how EF
            // treats the relationship.
            b.HasMany(s => s.RepoLinks).WithOne(l => l.FolderSession!).HasForeignKey(l => l.FolderSessionId);
            b.Navigation(s => s.RepoLinks).HasField("_repoLinks");
        });

        modelBuilder.Entity<FolderSessionRepoLink>(b =>
        {
            b.ToTable("folder_session_repo_links");
            // Only an index on WorktreeId; no relationship to Worktree is declared for it in this
            // model.
            b.HasIndex(l => l.WorktreeId);
        });

        modelBuilder.Entity<StandaloneSession>(b =>
        {
            b.ToTable("standalone_sessions");
            b.HasIndex(s => s.FolderId);
            b.HasIndex(s => s.SessionKey);
        });

        modelBuilder.Entity<ArchivedAgentNotification>(b => b.ToTable("agent_inbox_archive"));
    }

    /// <summary>
    /// General defaults use no naming policy and case-sensitive matching, so JSON keys are the C#
    /// property names and renaming a property stops older stored values from filling it.
    /// </summary>
    private static readonly JsonSerializerOptions JsonColumnOptions = new(JsonSerializerDefaults.General);

    /// <summary>A list of records kept as one JSON array column.</summary>
    private static ValueConverter<List<T>, string> JsonListConverter<T>() => new(
        v => JsonSerializer.Serialize(v, JsonColumnOptions),
        v => JsonSerializer.Deserialize<List<T>>(v, JsonColumnOptions) ?? new List<T>());

    /// <summary>Compares the lists by content, so an in-place change is saved.</summary>
    private static ValueComparer<List<T>> JsonListComparer<T>() => new(
        (a, b) => a == null ? b == null : b != null && a.SequenceEqual(b),
        v => v.Aggregate(0, (hash, item) => HashCode.Combine(hash, item == null ? 0 : item.GetHashCode())),
        v => v.ToList());

    /// <summary>
    /// Writes a Sha as its Value string and builds a new Sha from the stored text on every read;
    /// HaveConversion&lt;ShaConverter&gt; creates it by type, which is why it needs this
    /// parameterless constructor.
    /// </summary>
    internal sealed class ShaConverter : ValueConverter<Sha, string>
    {
        public ShaConverter()
            : base(sha => sha.Value, text => new Sha(text))
        {
        }
    }
}
