/*
 * Moves the database schema forward one step and back. Up removes the Scope and ScopeRefId columns
 * and their index from the existing settings table, then creates the domain tables, their foreign
 * keys and their lookup indexes. Tables are created in dependency order, each principal before any
 * table whose foreign key points at it, and Down drops them dependents first. Guids and dates are
 * stored as TEXT, while enums, counts and booleans are stored as INTEGER. Neither direction keeps
 * data across a round trip: Up discards the settings values it drops, and Down discards every row
 * in the tables it drops.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Zensavex.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class AddDomainTables : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The index covers both columns that are about to go, so it is dropped first, because
            // a column still named by an index can't be removed. Down re-creates the index only
            // after both columns are back.
            migrationBuilder.DropIndex(
                name: "IX_settings_Scope_ScopeRefId",
                table: "settings");

            // Scope is removed together with whatever values the settings rows held in it. Nothing
            // here copies those values anywhere else.
            migrationBuilder.DropColumn(
                name: "Scope",
                table: "settings");

            // The two column drops don't depend on each other, but both must come after the index
            // drop above.
            migrationBuilder.DropColumn(
                name: "ScopeRefId",
                table: "settings");

            // One row per recorded sync problem. IntegrationAccountId is a plain Guid with no
            // foreign key, so deleting an integration account leaves its rows here, unlike the
            // cascading tables below. Feed and Kind are enum values stored as INTEGER, and
            // Resource and RetryAt may be null. The unique index created further down allows at
            // most one row per account and feed.
            migrationBuilder.CreateTable(
                name: "account_sync_problems",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    IntegrationAccountId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Feed = table.Column<int>(type: "INTEGER", nullable: false),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    Resource = table.Column<string>(type: "TEXT", nullable: true),
                    OccurredAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    RetryAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Every table is keyed on a Guid Id column that has no default in this schema,
                    // so each insert must supply the value.
                    table.PrimaryKey("PK_account_sync_problems", x => x.Id);
                });

            // A standalone table with no foreign keys in either direction and no index created for
            // it below, so lookups by SessionKey scan the table. Every column is required, and
            // Failed is a boolean stored as INTEGER.
            migrationBuilder.CreateTable(
                name: "agent_inbox_archive",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SessionKey = table.Column<string>(type: "TEXT", nullable: false),
                    EventAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ArchivedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Title = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: false),
                    AgentName = table.Column<string>(type: "TEXT", nullable: false),
                    Context = table.Column<string>(type: "TEXT", nullable: false),
                    WorkspacePath = table.Column<string>(type: "TEXT", nullable: false),
                    Failed = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_agent_inbox_archive", x => x.Id);
                });

            // FolderId is a plain Guid with no foreign key to folders, so the database neither
            // checks it nor removes sessions when a folder row is deleted; it is only indexed
            // below. State is required, while ApplyingFrom, RecoveryFrom and RecoveryReason are
            // nullable INTEGER enums, so a row can carry a state without any of them. This table
            // must exist before folder_session_repo_links, whose foreign key points here.
            migrationBuilder.CreateTable(
                name: "folder_sessions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    FolderId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SessionKey = table.Column<string>(type: "TEXT", nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", nullable: false),
                    WorkspaceRoot = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    State = table.Column<int>(type: "INTEGER", nullable: false),
                    ApplyingFrom = table.Column<int>(type: "INTEGER", nullable: true),
                    RecoveryFrom = table.Column<int>(type: "INTEGER", nullable: true),
                    RecoveryReason = table.Column<int>(type: "INTEGER", nullable: true),
                    StateChangedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CleanupRequestedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    HarnessKind = table.Column<string>(type: "TEXT", nullable: true),
                    HarnessCommand = table.Column<string>(type: "TEXT", nullable: true),
                    ClaudeProfileId = table.Column<Guid>(type: "TEXT", nullable: true),
                    InitialPrompt = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_folder_sessions", x => x.Id);
                });

            // No foreign key refers to this table, so where it falls in the creation order does
            // not matter. SourceRoot and DisplayName are required, while InsideRepositoryRoot and
            // LastAgentActivityAt may be null. No index on SourceRoot is created, so finding a
            // folder by path scans the table.
            migrationBuilder.CreateTable(
                name: "folders",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SourceRoot = table.Column<string>(type: "TEXT", nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", nullable: false),
                    InsideRepositoryRoot = table.Column<string>(type: "TEXT", nullable: true),
                    AddedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastAgentActivityAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_folders", x => x.Id);
                });

            // Principal for assigned_issues, inbox_pull_requests and pull_requests, all of which
            // cascade on delete, so it is created before them and dropped after them. Deleting one
            // account row removes its issues, its inbox pull requests with their checks, comments,
            // events and reviews, and its pull requests with their comments and fix jobs.
            // Provider, AuthType and Status are INTEGER enums, and ScopesJson is required TEXT
            // whose content the schema does not check.
            migrationBuilder.CreateTable(
                name: "integration_accounts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Provider = table.Column<int>(type: "INTEGER", nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", nullable: false),
                    BaseUrl = table.Column<string>(type: "TEXT", nullable: false),
                    AuthType = table.Column<int>(type: "INTEGER", nullable: false),
                    CredentialRef = table.Column<string>(type: "TEXT", nullable: false),
                    UserExternalId = table.Column<string>(type: "TEXT", nullable: false),
                    UserLogin = table.Column<string>(type: "TEXT", nullable: true),
                    UserEmail = table.Column<string>(type: "TEXT", nullable: true),
                    ScopesJson = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastVerifiedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_integration_accounts", x => x.Id);
                });

            // Principal for branches, pull_requests and worktrees, each of which cascades on
            // delete. Removing one repository row therefore also removes its branches, its
            // worktrees, and its pull requests with their comments and fix jobs. CanonicalPath and
            // Fingerprint get non-unique indexes below, so the database accepts two rows with the
            // same path or the same fingerprint.
            migrationBuilder.CreateTable(
                name: "repositories",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CanonicalPath = table.Column<string>(type: "TEXT", nullable: false),
                    GitDir = table.Column<string>(type: "TEXT", nullable: false),
                    IsBare = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsWorktreeParent = table.Column<bool>(type: "INTEGER", nullable: false),
                    DefaultBranch = table.Column<string>(type: "TEXT", nullable: true),
                    RemotesJson = table.Column<string>(type: "TEXT", nullable: false),
                    Fingerprint = table.Column<string>(type: "TEXT", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    ProviderHint = table.Column<int>(type: "INTEGER", nullable: false),
                    Visibility = table.Column<int>(type: "INTEGER", nullable: false),
                    LastAgentActivityAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    AddedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastSeenAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_repositories", x => x.Id);
                });

            // Similar to folder_sessions, but FolderId is nullable, so a row may belong to no
            // folder. As there, FolderId has no foreign key. Apart from Id, only CreatedAt,
            // SessionKey and WorkspaceRoot are required; every other column may be null.
            migrationBuilder.CreateTable(
                name: "standalone_sessions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    SessionKey = table.Column<string>(type: "TEXT", nullable: false),
                    WorkspaceRoot = table.Column<string>(type: "TEXT", nullable: false),
                    FolderId = table.Column<Guid>(type: "TEXT", nullable: true),
                    HarnessKind = table.Column<string>(type: "TEXT", nullable: true),
                    HarnessCommand = table.Column<string>(type: "TEXT", nullable: true),
                    ClaudeProfileId = table.Column<Guid>(type: "TEXT", nullable: true),
                    InitialPrompt = table.Column<string>(type: "TEXT", nullable: true),
                    DisplayName = table.Column<string>(type: "TEXT", nullable: true),
                    AgentTitle = table.Column<string>(type: "TEXT", nullable: true),
                    ResumeSessionId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_standalone_sessions", x => x.Id);
                });

            // Principal for worktrees.TicketRefId with ON DELETE SET NULL, so it must be created
            // before worktrees. Deleting a row here clears that reference in the worktrees rather
            // than deleting them. ExternalId is required and indexed without uniqueness, while
            // Url, Title and FetchedAt may be null.
            migrationBuilder.CreateTable(
                name: "ticket_refs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Provider = table.Column<int>(type: "INTEGER", nullable: false),
                    ExternalId = table.Column<string>(type: "TEXT", nullable: false),
                    Url = table.Column<string>(type: "TEXT", nullable: true),
                    Title = table.Column<string>(type: "TEXT", nullable: true),
                    FetchedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ticket_refs", x => x.Id);
                });

            // The first table created with a foreign key, so it has to follow folder_sessions.
            // RepositoryId, WorktreeId and SourceCheckoutWorktreeId are nullable Guids with no
            // foreign key. The database therefore neither checks them nor clears them when a
            // repository or worktree row is deleted.
            migrationBuilder.CreateTable(
                name: "folder_session_repo_links",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    FolderSessionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SourceRelativePath = table.Column<string>(type: "TEXT", nullable: false),
                    SourceRepositoryPath = table.Column<string>(type: "TEXT", nullable: false),
                    CommonGitDir = table.Column<string>(type: "TEXT", nullable: false),
                    SessionWorktreePath = table.Column<string>(type: "TEXT", nullable: false),
                    SourceBranch = table.Column<string>(type: "TEXT", nullable: true),
                    BaselineCommit = table.Column<string>(type: "TEXT", nullable: false),
                    SessionBranch = table.Column<string>(type: "TEXT", nullable: false),
                    RepositoryId = table.Column<Guid>(type: "TEXT", nullable: true),
                    WorktreeId = table.Column<Guid>(type: "TEXT", nullable: true),
                    SourceCheckoutWorktreeId = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_folder_session_repo_links", x => x.Id);
                    // With Cascade, deleting a folder session also deletes its links in the same
                    // statement. FolderSessionId is required, so every link row names a session.
                    table.ForeignKey(
                        name: "FK_folder_session_repo_links_folder_sessions_FolderSessionId",
                        column: x => x.FolderSessionId,
                        principalTable: "folder_sessions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Created after integration_accounts, which it references with cascade delete. Labels,
            // Images and Ancestors are required TEXT columns that the schema stores as opaque
            // text. DismissedAt, SnoozedUntil, PinnedAt, ReadAt and ClosedAt are nullable dates.
            // ExternalId is indexed below without uniqueness, so nothing in the schema enforces
            // one row per account and external id.
            migrationBuilder.CreateTable(
                name: "assigned_issues",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    IntegrationAccountId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Provider = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Number = table.Column<int>(type: "INTEGER", nullable: false),
                    ExternalId = table.Column<string>(type: "TEXT", nullable: false),
                    ExternalUrl = table.Column<string>(type: "TEXT", nullable: false),
                    Title = table.Column<string>(type: "TEXT", nullable: false),
                    Body = table.Column<string>(type: "TEXT", nullable: true),
                    RepositoryName = table.Column<string>(type: "TEXT", nullable: false),
                    RepositoryUrl = table.Column<string>(type: "TEXT", nullable: false),
                    State = table.Column<int>(type: "INTEGER", nullable: false),
                    StatusName = table.Column<string>(type: "TEXT", nullable: true),
                    IssueType = table.Column<string>(type: "TEXT", nullable: true),
                    IsSubtask = table.Column<bool>(type: "INTEGER", nullable: false),
                    Labels = table.Column<string>(type: "TEXT", nullable: false),
                    Images = table.Column<string>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastSyncedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    FirstSeenAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ParentExternalId = table.Column<string>(type: "TEXT", nullable: true),
                    ParentRepositoryName = table.Column<string>(type: "TEXT", nullable: true),
                    Ancestors = table.Column<string>(type: "TEXT", nullable: false),
                    DismissedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    SnoozedUntil = table.Column<DateTime>(type: "TEXT", nullable: true),
                    PinnedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ReadAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ClosedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_assigned_issues", x => x.Id);
                    // IntegrationAccountId also gets its own index below, so both the cascade and
                    // per-account queries can find an account's issues without scanning the table.
                    table.ForeignKey(
                        name: "FK_assigned_issues_integration_accounts_IntegrationAccountId",
                        column: x => x.IntegrationAccountId,
                        principalTable: "integration_accounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Principal for four child tables (checks, comments, events and reviews), all
            // cascading, so it is created before them; its own rows cascade from
            // integration_accounts. ChangedFiles, Additions, Deletions, HasConflicts and the
            // Checks counts are nullable, so a row may hold no value for them. TerminalActorIsMe
            // is a required boolean even though the other Terminal columns may be null.
            // RepositoryRemoteUrl is a required string, not a foreign key to repositories.
            migrationBuilder.CreateTable(
                name: "inbox_pull_requests",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    IntegrationAccountId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Provider = table.Column<int>(type: "INTEGER", nullable: false),
                    ExternalId = table.Column<string>(type: "TEXT", nullable: false),
                    RepositoryRemoteUrl = table.Column<string>(type: "TEXT", nullable: false),
                    FirstSeenAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Reason = table.Column<int>(type: "INTEGER", nullable: false),
                    ExternalUrl = table.Column<string>(type: "TEXT", nullable: false),
                    Title = table.Column<string>(type: "TEXT", nullable: false),
                    AuthorExternalId = table.Column<string>(type: "TEXT", nullable: false),
                    AuthorLogin = table.Column<string>(type: "TEXT", nullable: true),
                    AuthorIsMe = table.Column<bool>(type: "INTEGER", nullable: false),
                    Body = table.Column<string>(type: "TEXT", nullable: true),
                    RepositoryName = table.Column<string>(type: "TEXT", nullable: false),
                    SourceBranch = table.Column<string>(type: "TEXT", nullable: false),
                    TargetBranch = table.Column<string>(type: "TEXT", nullable: false),
                    SourceSha = table.Column<string>(type: "TEXT", nullable: false),
                    State = table.Column<int>(type: "INTEGER", nullable: false),
                    LastSyncedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ChangedFiles = table.Column<int>(type: "INTEGER", nullable: true),
                    Additions = table.Column<int>(type: "INTEGER", nullable: true),
                    Deletions = table.Column<int>(type: "INTEGER", nullable: true),
                    HasConflicts = table.Column<bool>(type: "INTEGER", nullable: true),
                    ChecksTotal = table.Column<int>(type: "INTEGER", nullable: true),
                    ChecksPassed = table.Column<int>(type: "INTEGER", nullable: true),
                    ChecksRunning = table.Column<int>(type: "INTEGER", nullable: true),
                    ChecksFailed = table.Column<int>(type: "INTEGER", nullable: true),
                    ChecksCheckedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    MergeCommitSha = table.Column<string>(type: "TEXT", nullable: true),
                    MergedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    TerminalObservedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    TerminalActorExternalId = table.Column<string>(type: "TEXT", nullable: true),
                    TerminalActorLogin = table.Column<string>(type: "TEXT", nullable: true),
                    TerminalActorIsMe = table.Column<bool>(type: "INTEGER", nullable: false),
                    TerminalVerifiedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    TerminalProbedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    PostMergeChecksCheckedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    RetiredAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ReviewSatisfiedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    DismissedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    SnoozedUntil = table.Column<DateTime>(type: "TEXT", nullable: true),
                    PinnedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ReadAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ActivityCutoffAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_inbox_pull_requests", x => x.Id);
                    // A delete on an account therefore reaches two levels: first its inbox pull
                    // requests, then through their own cascades their checks, comments, events and
                    // reviews.
                    table.ForeignKey(
                        name: "FK_inbox_pull_requests_integration_accounts_IntegrationAccountId",
                        column: x => x.IntegrationAccountId,
                        principalTable: "integration_accounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Depends on repositories with cascade delete. Ahead and Behind are required INTEGER
            // values, while HeadSha, Upstream, RemoteName and LastFetchedAt may be null. No
            // uniqueness on RepositoryId and Name is declared, so the database accepts repeated
            // branch names within one repository.
            migrationBuilder.CreateTable(
                name: "branches",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    RepositoryId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    IsRemote = table.Column<bool>(type: "INTEGER", nullable: false),
                    RemoteName = table.Column<string>(type: "TEXT", nullable: true),
                    Upstream = table.Column<string>(type: "TEXT", nullable: true),
                    HeadSha = table.Column<string>(type: "TEXT", nullable: true),
                    LastFetchedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Ahead = table.Column<int>(type: "INTEGER", nullable: false),
                    Behind = table.Column<int>(type: "INTEGER", nullable: false),
                    IsTracked = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_branches", x => x.Id);
                    table.ForeignKey(
                        name: "FK_branches_repositories_RepositoryId",
                        column: x => x.RepositoryId,
                        principalTable: "repositories",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Has two parents, integration_accounts and repositories, both cascading, so it can
            // only be created once both exist, and a row is removed when either parent is deleted.
            // It is also the principal for pull_request_comments. Etag is nullable TEXT. Neither
            // foreign key gets a single-column index; instead, the composite indexes below lead
            // with each of those columns.
            migrationBuilder.CreateTable(
                name: "pull_requests",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    RepositoryId = table.Column<Guid>(type: "TEXT", nullable: false),
                    IntegrationAccountId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Provider = table.Column<int>(type: "INTEGER", nullable: false),
                    ExternalId = table.Column<string>(type: "TEXT", nullable: false),
                    ExternalUrl = table.Column<string>(type: "TEXT", nullable: false),
                    Title = table.Column<string>(type: "TEXT", nullable: false),
                    Body = table.Column<string>(type: "TEXT", nullable: true),
                    AuthorExternalId = table.Column<string>(type: "TEXT", nullable: false),
                    AuthorIsMe = table.Column<bool>(type: "INTEGER", nullable: false),
                    ReviewerIsMe = table.Column<bool>(type: "INTEGER", nullable: false),
                    SourceBranch = table.Column<string>(type: "TEXT", nullable: false),
                    TargetBranch = table.Column<string>(type: "TEXT", nullable: false),
                    SourceSha = table.Column<string>(type: "TEXT", nullable: false),
                    State = table.Column<int>(type: "INTEGER", nullable: false),
                    Etag = table.Column<string>(type: "TEXT", nullable: true),
                    LastSyncedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    FirstSeenAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_pull_requests", x => x.Id);
                    table.ForeignKey(
                        name: "FK_pull_requests_integration_accounts_IntegrationAccountId",
                        column: x => x.IntegrationAccountId,
                        principalTable: "integration_accounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_pull_requests_repositories_RepositoryId",
                        column: x => x.RepositoryId,
                        principalTable: "repositories",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Depends on repositories (cascade) and ticket_refs (set null), so both must exist
            // first. TicketRefId must be nullable because SET NULL writes null into it when its
            // ticket_refs row is deleted. Purpose is a required INTEGER enum. The SourceIssue
            // columns are all nullable plain values, not foreign keys.
            migrationBuilder.CreateTable(
                name: "worktrees",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Path = table.Column<string>(type: "TEXT", nullable: false),
                    BranchName = table.Column<string>(type: "TEXT", nullable: true),
                    HeadSha = table.Column<string>(type: "TEXT", nullable: true),
                    IsPrimary = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsLocked = table.Column<bool>(type: "INTEGER", nullable: false),
                    LockReason = table.Column<string>(type: "TEXT", nullable: true),
                    IsPrunable = table.Column<bool>(type: "INTEGER", nullable: false),
                    PrunableReason = table.Column<string>(type: "TEXT", nullable: true),
                    RepositoryId = table.Column<Guid>(type: "TEXT", nullable: false),
                    LastActivityAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Purpose = table.Column<int>(type: "INTEGER", nullable: false),
                    BaseBranch = table.Column<string>(type: "TEXT", nullable: true),
                    TicketRefId = table.Column<Guid>(type: "TEXT", nullable: true),
                    HarnessKind = table.Column<string>(type: "TEXT", nullable: true),
                    HarnessCommand = table.Column<string>(type: "TEXT", nullable: true),
                    ClaudeProfileId = table.Column<Guid>(type: "TEXT", nullable: true),
                    InitialPrompt = table.Column<string>(type: "TEXT", nullable: true),
                    AgentTitle = table.Column<string>(type: "TEXT", nullable: true),
                    SourceIssueProvider = table.Column<int>(type: "INTEGER", nullable: true),
                    SourceIssueNumber = table.Column<int>(type: "INTEGER", nullable: true),
                    SourceIssueTitle = table.Column<string>(type: "TEXT", nullable: true),
                    SourceIssueUrl = table.Column<string>(type: "TEXT", nullable: true),
                    CloudSessionId = table.Column<string>(type: "TEXT", nullable: true),
                    CloudSessionUrl = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_worktrees", x => x.Id);
                    table.ForeignKey(
                        name: "FK_worktrees_repositories_RepositoryId",
                        column: x => x.RepositoryId,
                        principalTable: "repositories",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // SetNull rather than Cascade: deleting a ticket_refs row keeps its worktrees
                    // and only blanks their TicketRefId.
                    table.ForeignKey(
                        name: "FK_worktrees_ticket_refs_TicketRefId",
                        column: x => x.TicketRefId,
                        principalTable: "ticket_refs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // Child of inbox_pull_requests with cascade delete. HeadSha and CheckName are
            // required, but no unique index on them is created. The database therefore does not
            // stop two rows with the same pull request, head and check name. Notified is a
            // required boolean.
            migrationBuilder.CreateTable(
                name: "inbox_pull_request_checks",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    InboxPullRequestId = table.Column<Guid>(type: "TEXT", nullable: false),
                    HeadSha = table.Column<string>(type: "TEXT", nullable: false),
                    CheckName = table.Column<string>(type: "TEXT", nullable: false),
                    State = table.Column<int>(type: "INTEGER", nullable: false),
                    Notified = table.Column<bool>(type: "INTEGER", nullable: false),
                    Url = table.Column<string>(type: "TEXT", nullable: true),
                    FirstSeenAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastSyncedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_inbox_pull_request_checks", x => x.Id);
                    table.ForeignKey(
                        name: "FK_inbox_pull_request_checks_inbox_pull_requests_InboxPullRequestId",
                        column: x => x.InboxPullRequestId,
                        principalTable: "inbox_pull_requests",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Child of inbox_pull_requests with cascade delete. FilePath, Line and ThreadId are
            // nullable, so a row may carry no file position and no thread. IsResolved and Notified
            // are required booleans. The database does not stop two rows from sharing an
            // ExternalId under one pull request.
            migrationBuilder.CreateTable(
                name: "inbox_pull_request_comments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    InboxPullRequestId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ExternalId = table.Column<string>(type: "TEXT", nullable: false),
                    AuthorExternalId = table.Column<string>(type: "TEXT", nullable: false),
                    AuthorLogin = table.Column<string>(type: "TEXT", nullable: true),
                    AuthorIsMe = table.Column<bool>(type: "INTEGER", nullable: false),
                    Body = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    FilePath = table.Column<string>(type: "TEXT", nullable: true),
                    Line = table.Column<int>(type: "INTEGER", nullable: true),
                    ThreadId = table.Column<string>(type: "TEXT", nullable: true),
                    IsResolved = table.Column<bool>(type: "INTEGER", nullable: false),
                    Notified = table.Column<bool>(type: "INTEGER", nullable: false),
                    FirstSeenAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastSyncedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_inbox_pull_request_comments", x => x.Id);
                    table.ForeignKey(
                        name: "FK_inbox_pull_request_comments_inbox_pull_requests_InboxPullRequestId",
                        column: x => x.InboxPullRequestId,
                        principalTable: "inbox_pull_requests",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Child of inbox_pull_requests with cascade delete. DedupeKey is required but has no
            // index or unique constraint in this migration, so the database accepts a repeated
            // key. NotifiedAt is nullable, while ActorExternalId is required and ActorLogin may be
            // null.
            migrationBuilder.CreateTable(
                name: "inbox_pull_request_events",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    InboxPullRequestId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    OccurredAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    FirstSeenAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    NotifiedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Summary = table.Column<string>(type: "TEXT", nullable: true),
                    Detail = table.Column<string>(type: "TEXT", nullable: true),
                    Url = table.Column<string>(type: "TEXT", nullable: true),
                    HeadSha = table.Column<string>(type: "TEXT", nullable: true),
                    BranchName = table.Column<string>(type: "TEXT", nullable: true),
                    DetailExternalId = table.Column<string>(type: "TEXT", nullable: true),
                    DedupeKey = table.Column<string>(type: "TEXT", nullable: false),
                    ActorExternalId = table.Column<string>(type: "TEXT", nullable: false),
                    ActorLogin = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_inbox_pull_request_events", x => x.Id);
                    table.ForeignKey(
                        name: "FK_inbox_pull_request_events_inbox_pull_requests_InboxPullRequestId",
                        column: x => x.InboxPullRequestId,
                        principalTable: "inbox_pull_requests",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Child of inbox_pull_requests with cascade delete. Verdict is a required INTEGER enum
            // and SubmittedAt a required date, so every stored review row carries both.
            migrationBuilder.CreateTable(
                name: "inbox_pull_request_reviews",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    InboxPullRequestId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ExternalId = table.Column<string>(type: "TEXT", nullable: false),
                    AuthorExternalId = table.Column<string>(type: "TEXT", nullable: false),
                    AuthorLogin = table.Column<string>(type: "TEXT", nullable: true),
                    Verdict = table.Column<int>(type: "INTEGER", nullable: false),
                    SubmittedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Notified = table.Column<bool>(type: "INTEGER", nullable: false),
                    FirstSeenAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastSyncedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_inbox_pull_request_reviews", x => x.Id);
                    table.ForeignKey(
                        name: "FK_inbox_pull_request_reviews_inbox_pull_requests_InboxPullRequestId",
                        column: x => x.InboxPullRequestId,
                        principalTable: "inbox_pull_requests",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Child of pull_requests and principal for comment_fix_jobs, so it sits between them
            // both in creation order here and in drop order in Down. Compared with the inbox
            // comment table, it has required Kind and IsProcessedByAi columns and no Notified
            // column.
            migrationBuilder.CreateTable(
                name: "pull_request_comments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    PullRequestId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ExternalId = table.Column<string>(type: "TEXT", nullable: false),
                    AuthorExternalId = table.Column<string>(type: "TEXT", nullable: false),
                    AuthorLogin = table.Column<string>(type: "TEXT", nullable: true),
                    AuthorIsMe = table.Column<bool>(type: "INTEGER", nullable: false),
                    Body = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    FilePath = table.Column<string>(type: "TEXT", nullable: true),
                    Line = table.Column<int>(type: "INTEGER", nullable: true),
                    ThreadId = table.Column<string>(type: "TEXT", nullable: true),
                    IsResolved = table.Column<bool>(type: "INTEGER", nullable: false),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    FirstSeenAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastSyncedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    IsProcessedByAi = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_pull_request_comments", x => x.Id);
                    table.ForeignKey(
                        name: "FK_pull_request_comments_pull_requests_PullRequestId",
                        column: x => x.PullRequestId,
                        principalTable: "pull_requests",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The end of the longest cascade chain. Deleting an account or a repository removes
            // its pull requests, then their comments, then these jobs three levels down. It is
            // created last because its parent is created just before it. Attempts is a required
            // INTEGER, while StartedAt, CompletedAt, SuggestionPath and ErrorMessage may be null.
            migrationBuilder.CreateTable(
                name: "comment_fix_jobs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    PullRequestCommentId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    SuggestionPath = table.Column<string>(type: "TEXT", nullable: true),
                    Attempts = table.Column<int>(type: "INTEGER", nullable: false),
                    StartedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CompletedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ErrorMessage = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_comment_fix_jobs", x => x.Id);
                    table.ForeignKey(
                        name: "FK_comment_fix_jobs_pull_request_comments_PullRequestCommentId",
                        column: x => x.PullRequestCommentId,
                        principalTable: "pull_request_comments",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The only unique index in this migration. For example, rows for account A with feeds
            // 1 and 2 may coexist, but inserting A with feed 1 a second time is rejected. A caller
            // recording a new problem on a feed that already has one must therefore change the
            // existing row instead of adding another.
            migrationBuilder.CreateIndex(
                name: "IX_account_sync_problems_IntegrationAccountId_Feed",
                table: "account_sync_problems",
                columns: new[] { "IntegrationAccountId", "Feed" },
                unique: true);

            // Lookups by ExternalId are indexed, but the index is not unique, so the same external
            // id may appear on several rows, for example under two accounts.
            migrationBuilder.CreateIndex(
                name: "IX_assigned_issues_ExternalId",
                table: "assigned_issues",
                column: "ExternalId");

            migrationBuilder.CreateIndex(
                name: "IX_assigned_issues_IntegrationAccountId",
                table: "assigned_issues",
                column: "IntegrationAccountId");

            // Indexes the foreign key, so that deleting a repository or listing its branches
            // doesn't scan the whole branches table.
            migrationBuilder.CreateIndex(
                name: "IX_branches_RepositoryId",
                table: "branches",
                column: "RepositoryId");

            migrationBuilder.CreateIndex(
                name: "IX_comment_fix_jobs_PullRequestCommentId",
                table: "comment_fix_jobs",
                column: "PullRequestCommentId");

            migrationBuilder.CreateIndex(
                name: "IX_folder_session_repo_links_FolderSessionId",
                table: "folder_session_repo_links",
                column: "FolderSessionId");

            // WorktreeId has no foreign key but is indexed, so finding the links that name a
            // worktree is a lookup. SourceCheckoutWorktreeId and RepositoryId get no index.
            migrationBuilder.CreateIndex(
                name: "IX_folder_session_repo_links_WorktreeId",
                table: "folder_session_repo_links",
                column: "WorktreeId");

            // FolderId and SessionKey are indexed separately below and neither index is unique, so
            // as far as the database is concerned two folder sessions may share a SessionKey.
            migrationBuilder.CreateIndex(
                name: "IX_folder_sessions_FolderId",
                table: "folder_sessions",
                column: "FolderId");

            migrationBuilder.CreateIndex(
                name: "IX_folder_sessions_SessionKey",
                table: "folder_sessions",
                column: "SessionKey");

            // Each of the four inbox child tables gets one index on InboxPullRequestId, the column
            // its cascade matches on. These are the only indexes those tables receive.
            migrationBuilder.CreateIndex(
                name: "IX_inbox_pull_request_checks_InboxPullRequestId",
                table: "inbox_pull_request_checks",
                column: "InboxPullRequestId");

            migrationBuilder.CreateIndex(
                name: "IX_inbox_pull_request_comments_InboxPullRequestId",
                table: "inbox_pull_request_comments",
                column: "InboxPullRequestId");

            migrationBuilder.CreateIndex(
                name: "IX_inbox_pull_request_events_InboxPullRequestId",
                table: "inbox_pull_request_events",
                column: "InboxPullRequestId");

            migrationBuilder.CreateIndex(
                name: "IX_inbox_pull_request_reviews_InboxPullRequestId",
                table: "inbox_pull_request_reviews",
                column: "InboxPullRequestId");

            // Because it leads with IntegrationAccountId, this index also serves the foreign key
            // and per-account queries, and it narrows further by Reason. A query on Reason alone
            // can't use it.
            migrationBuilder.CreateIndex(
                name: "IX_inbox_pull_requests_IntegrationAccountId_Reason",
                table: "inbox_pull_requests",
                columns: new[] { "IntegrationAccountId", "Reason" });

            // Finds inbox pull requests by provider and external id. It is not unique, so the same
            // pair may appear on several rows.
            migrationBuilder.CreateIndex(
                name: "IX_inbox_pull_requests_Provider_ExternalId",
                table: "inbox_pull_requests",
                columns: new[] { "Provider", "ExternalId" });

            migrationBuilder.CreateIndex(
                name: "IX_pull_request_comments_PullRequestId",
                table: "pull_request_comments",
                column: "PullRequestId");

            // Together, these two composite indexes cover both foreign keys of pull_requests
            // through their leading columns, which is why neither key gets its own single-column
            // index. Neither index is unique, so a pair of IntegrationAccountId and ExternalId may
            // repeat.
            migrationBuilder.CreateIndex(
                name: "IX_pull_requests_IntegrationAccountId_ExternalId",
                table: "pull_requests",
                columns: new[] { "IntegrationAccountId", "ExternalId" });

            migrationBuilder.CreateIndex(
                name: "IX_pull_requests_RepositoryId_IntegrationAccountId",
                table: "pull_requests",
                columns: new[] { "RepositoryId", "IntegrationAccountId" });

            // CanonicalPath and Fingerprint lookups are both indexed but neither is unique, so the
            // database accepts two repository rows with the same path.
            migrationBuilder.CreateIndex(
                name: "IX_repositories_CanonicalPath",
                table: "repositories",
                column: "CanonicalPath");

            migrationBuilder.CreateIndex(
                name: "IX_repositories_Fingerprint",
                table: "repositories",
                column: "Fingerprint");

            // The same pair of non-unique indexes as on folder_sessions. Since FolderId is
            // nullable here, every row without a folder shares the null key in this index.
            migrationBuilder.CreateIndex(
                name: "IX_standalone_sessions_FolderId",
                table: "standalone_sessions",
                column: "FolderId");

            migrationBuilder.CreateIndex(
                name: "IX_standalone_sessions_SessionKey",
                table: "standalone_sessions",
                column: "SessionKey");

            migrationBuilder.CreateIndex(
                name: "IX_ticket_refs_ExternalId",
                table: "ticket_refs",
                column: "ExternalId");

            // Path is indexed without uniqueness, so two worktree rows may hold the same path.
            migrationBuilder.CreateIndex(
                name: "IX_worktrees_Path",
                table: "worktrees",
                column: "Path");

            migrationBuilder.CreateIndex(
                name: "IX_worktrees_RepositoryId",
                table: "worktrees",
                column: "RepositoryId");

            // Besides serving lookups, this index lets the SET NULL triggered by a ticket_refs
            // delete find the worktrees it must update.
            migrationBuilder.CreateIndex(
                name: "IX_worktrees_TicketRefId",
                table: "worktrees",
                column: "TicketRefId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops every table that Up created, and each table's indexes and foreign keys
            // are dropped along with it, so none is removed separately. Dependents are dropped
            // before the tables they reference, which reverses the creation order above. Every row
            // stored in these tables is lost.
            migrationBuilder.DropTable(
                name: "account_sync_problems");

            migrationBuilder.DropTable(
                name: "agent_inbox_archive");

            migrationBuilder.DropTable(
                name: "assigned_issues");

            migrationBuilder.DropTable(
                name: "branches");

            // comment_fix_jobs is dropped here, ahead of pull_request_comments further down,
            // because its foreign key points at that table.
            migrationBuilder.DropTable(
                name: "comment_fix_jobs");

            migrationBuilder.DropTable(
                name: "folder_session_repo_links");

            // folders and agent_inbox_archive have no foreign keys in or out, so their position in
            // this sequence does not matter.
            migrationBuilder.DropTable(
                name: "folders");

            migrationBuilder.DropTable(
                name: "inbox_pull_request_checks");

            migrationBuilder.DropTable(
                name: "inbox_pull_request_comments");

            migrationBuilder.DropTable(
                name: "inbox_pull_request_events");

            migrationBuilder.DropTable(
                name: "inbox_pull_request_reviews");

            migrationBuilder.DropTable(
                name: "standalone_sessions");

            // worktrees must be dropped before ticket_refs and repositories, both of which it
            // references.
            migrationBuilder.DropTable(
                name: "worktrees");

            // pull_request_comments is dropped after comment_fix_jobs, which points at it, and
            // before pull_requests, which it points at.
            migrationBuilder.DropTable(
                name: "pull_request_comments");

            migrationBuilder.DropTable(
                name: "folder_sessions");

            // inbox_pull_requests can only be dropped once all four of its child tables are gone.
            migrationBuilder.DropTable(
                name: "inbox_pull_requests");

            migrationBuilder.DropTable(
                name: "ticket_refs");

            migrationBuilder.DropTable(
                name: "pull_requests");

            // integration_accounts and repositories are dropped last among the tables, because
            // every cascading relation eventually leads back to one of them.
            migrationBuilder.DropTable(
                name: "integration_accounts");

            migrationBuilder.DropTable(
                name: "repositories");

            // Scope comes back as a required INTEGER with default 0. Adding a non-null column to a
            // table that already has rows needs that default to fill them, so every existing
            // settings row gets Scope 0. The values that Up removed are not restored.
            migrationBuilder.AddColumn<int>(
                name: "Scope",
                table: "settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // ScopeRefId comes back nullable, so every existing settings row gets null in it.
            migrationBuilder.AddColumn<Guid>(
                name: "ScopeRefId",
                table: "settings",
                type: "TEXT",
                nullable: true);

            // The index is re-created last, only once both of its columns exist again. It is not
            // unique, which matters because right after Down every settings row shares the same
            // pair, Scope 0 and ScopeRefId null.
            migrationBuilder.CreateIndex(
                name: "IX_settings_Scope_ScopeRefId",
                table: "settings",
                columns: new[] { "Scope", "ScopeRefId" });
        }
    }
}
