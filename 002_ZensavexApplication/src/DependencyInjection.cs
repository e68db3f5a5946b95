using Zensavex.Application.Services;
using Zensavex.Application.Services.FolderSessions;
using Zensavex.Application.Services.SkillCatalog;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.Interfaces.Git;
using Zensavex.Git;
using Zensavex.Git.FileSystem;
using Zensavex.Integrations;
using Zensavex.Integrations.Ai;
using Zensavex.Persistence;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Zensavex.Application;

/// <summary>
/// Dependency injection setup for the application layer.
/// </summary>
public static class DependencyInjection
{
    /// <summary>
    /// Adds application services and persistence to the service collection.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <param name="databasePath">Path to the SQLite database file.</param>
    /// <param name="anthropicApiKey">API key for Anthropic Claude (optional).</param>
    /// <returns>The service collection for chaining.</returns>
    public static IServiceCollection AddZensavexApplication(
        this IServiceCollection services,
        string databasePath,
        string? anthropicApiKey = null)
    {
        // Add persistence layer
        services.AddZensavexPersistence(databasePath);

        // Register application services (scoped for DbContext access)
        services.AddScoped<IGitContextResolver, GitContextResolver>();
        services.AddScoped<IMainCheckoutResolver, MainCheckoutResolver>();
        // Provider-context resolver reads from Settings inside its own method,
        // so it's scoped (not singleton) to keep DbContext access safe.
        services.AddScoped<IProviderContextResolver, ProviderContextResolver>();
        services.AddScoped<ISettingsService, SettingsService>();
        services.AddScoped<IGitUserService, GitUserService>();
        services.AddScoped<IRepoService, RepoService>();
        services.AddScoped<IWorktreeService, WorktreeService>();
        services.AddScoped<IWorktreeCarryoverService, WorktreeCarryoverService>();
        services.AddScoped<ILocalScopeCarryService, LocalScopeCarryService>();
        services.AddScoped<ICommitService, CommitService>();
        services.AddScoped<ISyncService, SyncService>();
        services.AddScoped<ICommitInspectionService, CommitInspectionService>();
        services.AddScoped<IRepositoryProvisioningService, RepositoryProvisioningService>();
        services.AddScoped<ITerminalWorktreeService, TerminalWorktreeService>();
        services.AddScoped<IWorkspaceLeftoverCleanupService,
            WorkspaceLeftoverCleanupService>();
        services.AddScoped<IWorkspacePropertiesService,
            WorkspacePropertiesService>();
        services.AddScoped<IWorkspaceLaunchService,
            WorkspaceLaunchService>();
        services.AddScoped<IClaudeProfileService,
            ClaudeProfileService>();
        // Onboarding's recent-project list: the history sources are the GUI's (ProjectHistorySources);
        // the gate is process-wide so a read that outlived one call still holds its source.
        services.AddSingleton<Services.Onboarding.ProjectHistoryReadGate>();
        services.AddScoped<Services.Onboarding.IProjectDiscoveryService,
            Services.Onboarding.ProjectDiscoveryService>();
        // Prompt-image attachments: files inside process-shared data dir, so
        // the store is a process-wide singleton (like the agents directory).
        services.AddSingleton<IPromptAttachmentStore, PromptAttachmentStore>();
        // Launch prompt text keeps the prompt off the fork's argv.
        services.AddSingleton<ILaunchPromptStore, LaunchPromptStore>();
        services.AddSingleton<Services.Automation.IWorkflowLibrary,
            Services.Automation.WorkflowLibrary>();
        services.AddScoped<Services.Automation.IWorkflowLibraryService,
            Services.Automation.WorkflowLibraryService>();
        // Adds the automation registrations into this same collection, so it depends on the
        // workflow library registered just above.
        Services.Automation.AutomationServices.AddAutomation(services);
        services.AddScoped<IEntityResolutionService,
            EntityResolutionService>();
        services.AddScoped<IStatusReportService,
            StatusReportService>();
        services.AddScoped<IActivityStatsService,
            ActivityStatsService>();

        // One CliGitEngine instance shared across every Zensavex.Git.Ops interface
        // (IGitWorkingCopy, IGitDiffs, IGitBranches, …). Singleton — the class
        // has no per-call mutable state, so a single instance is safe across
        // concurrent calls and the bigger flat-file caches (.git/info/exclude
        // in-memory copy) benefit from sharing.
        services.AddSingleton<CliGitEngine>();
        // Every engine-facing interface resolves from the container's CliGitEngine registration,
        // so the whole process holds exactly one engine; registering any of these with the type
        // directly would create an extra instance outside the shared one.
        services.AddSingleton<IGitEngine>(sp => sp.GetRequiredService<CliGitEngine>());
        // Per-shard Git seams. Each resolves to the same CliGitEngine instance
        // so existing `IGitEngine`-injected callers can migrate one-at-a-time
        // without paying for two engines. Resolution goes through the parent
        // sp so a single CliGitEngine is constructed once and reused.
        services.AddSingleton<IGitRepositoryProbe>(sp => sp.GetRequiredService<CliGitEngine>());
        // Each per-area interface below is the same object cast to a narrower view; swapping one
        // to another implementation splits it from the others.
        services.AddSingleton<IGitWorkingCopy>(sp => sp.GetRequiredService<CliGitEngine>());
        services.AddSingleton<IGitDiffs>(sp => sp.GetRequiredService<CliGitEngine>());
        services.AddSingleton<IGitBranches>(sp => sp.GetRequiredService<CliGitEngine>());
        services.AddSingleton<IGitWorktrees>(sp => sp.GetRequiredService<CliGitEngine>());
        services.AddSingleton<IGitRemotes>(sp => sp.GetRequiredService<CliGitEngine>());
        services.AddSingleton<IGitIntegration>(sp => sp.GetRequiredService<CliGitEngine>());
        services.AddSingleton<IGitConflicts>(sp => sp.GetRequiredService<CliGitEngine>());
        services.AddSingleton<IGitHistory>(sp => sp.GetRequiredService<CliGitEngine>());
        services.AddSingleton<IGitStash>(sp => sp.GetRequiredService<CliGitEngine>());
        services.AddSingleton<IGitTags>(sp => sp.GetRequiredService<CliGitEngine>());
        services.AddSingleton<IGitConfig>(sp => sp.GetRequiredService<CliGitEngine>());
        services.AddSingleton<IGitSubmodules>(sp => sp.GetRequiredService<CliGitEngine>());
        services.AddSingleton<IGitLfs>(sp => sp.GetRequiredService<CliGitEngine>());
        services.AddSingleton<IGitBisect>(sp => sp.GetRequiredService<CliGitEngine>());
        services.AddSingleton<IGitSnapshot>(sp => sp.GetRequiredService<CliGitEngine>());

        // Filesystem ops live in Zensavex.Git.FileSystem (FolderFileSystem).
        services.AddSingleton<IFolderFileSystem, FolderFileSystem>();
        // Folder sessions register themselves (Services/FolderSessions/FolderSessionsRegistration.cs).
        services.AddFolderSessions();
        // Standalone sessions (a session in a folder of its own, or in a link to an imported folder).
        services.AddScoped<Zensavex.Application.Services.StandaloneSessions.IStandaloneSessionService, Zensavex.Application.Services.StandaloneSessions.StandaloneSessionService>();

        // A single clock for schedulers and reporting; tests can replace this registration to
        // control time.
        services.AddSingleton<TimeProvider>(TimeProvider.System);

        // Daemon — registered as singleton (process-wide lifetime). Both the
        // interface and the hosted service share the same instance.
        services.AddSingleton<RepoHealthService>();
        // Forwarding to the concrete singleton keeps the interface and the hosted service on one
        // instance; registering the interface with its own implementation type would build a
        // second daemon that the host never starts.
        services.AddSingleton<IRepoHealthService>(sp =>
            sp.GetRequiredService<RepoHealthService>());
        // The factory overload is used so the host starts the instance already registered above;
        // AddHostedService<RepoHealthService>() would construct a separate copy.
        services.AddHostedService(sp => sp.GetRequiredService<RepoHealthService>());

        // PR-ref freshness tripwire — a second hosted program on the same
        // singleton pattern.
        services.AddSingleton<PrRefreshService>();
        services.AddSingleton<IPrRefreshService>(
            sp => sp.GetRequiredService<PrRefreshService>());
        // Same forwarding as the health daemon: callers of IPrRefreshService and the host's
        // start/stop calls reach the one running instance.
        services.AddHostedService(
            sp => sp.GetRequiredService<PrRefreshService>());

        // Gates for Inbox sync and Issue sync (respectively).
        services.AddSingleton<IInboxSyncGate, InboxSyncGate>();
        services.AddSingleton<IIssueSyncGate, IssueSyncGate>();

        // Per-repo PullRequest change notifications.
        services.AddSingleton<IPrChangedNotifier, PrChangedNotifier>();
        // Sidebar repository-list fan-out.
        services.AddSingleton<IRepositoryListChangeNotifier,
            RepositoryListChangeNotifier>();
        // Same pattern for Issue sync.
        services.AddSingleton<IIssueSyncNotifier, IssueSyncNotifier>();
        // Agent status and usage notifications.
        services.AddSingleton<IAgentStatusNotifier, AgentStatusNotifier>();
        services.AddSingleton<IAgentUsageNotifier, AgentUsageNotifier>();
        services.AddSingleton<ISessionOpenNotifier, SessionOpenNotifier>();
        services.AddSingleton<IWorktreeFocusNotifier, WorktreeFocusNotifier>();
        services.AddSingleton<IInboxFocusNotifier, InboxFocusNotifier>();
        services.AddSingleton<IAppActivationNotifier, AppActivationNotifier>();

        // Scheduler-grade tickers.
        services.AddHostedService<FetchSchedulerService>();
        services.AddHostedService<PrSyncSchedulerService>();
        services.AddHostedService<CommentSyncSchedulerService>();
        services.AddHostedService<IssueSyncSchedulerService>();
        services.AddHostedService<InboxPrSyncSchedulerService>();
        services.AddHostedService<PrReviewNotificationSchedulerService>();
        services.AddHostedService<WorkspaceLeftoverCleanupSchedulerService>();
        services.AddHostedService<Services.Diagnostics.LogRetentionSchedulerService>();

        // AI provider backed by the Anthropic API.
        services.AddSingleton<IAiProvider>(new AnthropicApiProvider(anthropicApiKey));
        services.AddScoped<ICommitMessageGeneratorService, CommitMessageGeneratorService>();
        services.AddScoped<ICommentFixService, CommentFixService>();

        // Problem Report — error reporting.
        services.AddSingleton<Domain.Interfaces.IProblemReportTransport>(sp =>
            new global::Zensavex.Integrations.Diagnostics.HttpProblemReportTransport(
                sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<
                    global::Zensavex.Integrations.Diagnostics.HttpProblemReportTransport>>(),
                sp.GetRequiredService<TimeProvider>()));
        services.AddScoped<Services.Diagnostics.IReportContextProvider,
            Services.Diagnostics.ReportContextProvider>();
        // Built by hand because the data root is a plain string from IAppPaths, which the
        // container cannot inject by constructor. IAppPaths and AppFacts must be registered
        // elsewhere or resolution fails on first use.
        services.AddSingleton<Services.Diagnostics.IProblemReportService>(sp =>
        {
            // DataRoot is read once when the service is first resolved, so the report location is
            // fixed for the life of the process.
            var root = sp.GetRequiredService<Domain.Interfaces.IAppPaths>().DataRoot;
            return new Services.Diagnostics.ProblemReportService(
                root,
                sp.GetRequiredService<Services.Diagnostics.AppFacts>(),
                Services.Diagnostics.ReportContextProvider.Over(
                    sp.GetRequiredService<IServiceScopeFactory>()),
                sp.GetRequiredService<Domain.Interfaces.IProblemReportTransport>(),
                sp.GetRequiredService<TimeProvider>(),
                sp.GetRequiredService<
                    Microsoft.Extensions.Logging.ILogger<
                        Services.Diagnostics.ProblemReportService>>());
        });
        // Runs as a hosted service, so it starts with the host and is not reachable through the
        // container by its own type.
        services.AddHostedService<Services.Diagnostics.ScrubLiteralCacheWriter>();

        // External account integrations.
        // Registers IPlatformProviderFactory and the platform providers.
        services.AddZensavexIntegrations();
        services.AddScoped<IIntegrationAccountService, IntegrationAccountService>();
        // Per-account sync problems for the accounts settings page (the GUI resolves it).
        services.AddScoped<IAccountSyncProblemReader, AccountSyncProblemReader>();
        // The clone picker's repository listing (the GUI resolves it; nothing else registers it).
        services.AddScoped<Services.CodeHosts.IRemoteRepositoryService, Services.CodeHosts.RemoteRepositoryService>();
        // Authenticated push/pull.
        services.AddScoped<IGitCredentialService, GitCredentialService>();

        // CLI credential relay.
        services.AddScoped<ICliCredentialRelay, CliCredentialRelay>();

        // Pull request and issue services.
        services.AddScoped<IPrService, PrService>();
        services.AddScoped<IIssueService, IssueService>();

        // Inbox: local queue for PRs awaiting review.
        // InboxPrService is registered as its own concrete type so both
        // interfaces resolve to the same scoped instance.
        services.AddScoped<InboxPrService>();
        // Both inbox interfaces forward to the concrete scoped registration, so within a single
        // scope they share one InboxPrService; across scopes each scope gets its own instance.
        services.AddScoped<IInboxPrService>(sp => sp.GetRequiredService<InboxPrService>());
        // Retirement goes through the same scoped instance as IInboxPrService, so any state the
        // service holds for the scope is seen by both callers.
        services.AddScoped<IInboxPrRetirementService>(sp => sp.GetRequiredService<InboxPrService>());
        services.AddScoped<InboxPrEventAnnouncer>();
        services.AddScoped<IPrReviewNotificationService, PrReviewNotificationService>();
        services.AddScoped<IInboxLifecycleService, InboxLifecycleService>();
        services.AddScoped<IInboxWorkspaceService, InboxWorkspaceService>();
        services.AddScoped<IInboxAgentArchiveService, InboxAgentArchiveService>();
        services.AddScoped<IIssueStatusService, IssueStatusService>();
        services.AddScoped<ICommentSyncService, CommentSyncService>();
        services.AddScoped<IPullRequestCommentQueryService, PullRequestCommentQueryService>();

        // Branch operations sub-slice
        services.AddScoped<IBranchOpsService, BranchOpsService>();

        // Conflict sub-slice
        services.AddScoped<IConflictService, ConflictService>();
        services.AddScoped<IConflictAiAssistant, ConflictAiAssistant>();

        // Stash sub-slice
        services.AddScoped<IStashService, StashService>();

        // Tag sub-slice
        services.AddScoped<ITagService, TagService>();

        // Reflog sub-slice
        services.AddScoped<IReflogService, ReflogService>();

        // Interactive rebase sub-slice
        services.AddScoped<IInteractiveRebaseService, InteractiveRebaseService>();

        // Submodule sub-slice
        services.AddScoped<ISubmoduleService, SubmoduleService>();

        // LFS sub-slice
        services.AddScoped<ILfsService, LfsService>();

        // Bisect sub-slice
        services.AddScoped<IBisectService, BisectService>();

        // git config sub-slice
        services.AddScoped<IGitConfigService, GitConfigService>();

        // Shared update-available notifier. Singleton, like
        // `IPrChangedNotifier`.
        services.AddSingleton<IUpdateAvailableNotifier, UpdateAvailableNotifier>();
        services.AddHostedService<UpdateCheckSchedulerService>();

        return services;
    }

    /// <summary>
    /// Initializes the database. Call after building the service provider.
    /// </summary>
    /// <param name="services">The service provider.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task representing the async operation.</returns>
    public static Task InitializeZensavexAsync(this IServiceProvider services, CancellationToken cancellationToken = default)
        => services.InitializeDatabaseAsync(cancellationToken);
}
