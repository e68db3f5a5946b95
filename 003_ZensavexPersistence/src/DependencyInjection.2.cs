using Zensavex.Domain.Interfaces;
using Zensavex.Persistence.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.Persistence;

/// <summary>
/// Composition-root extension methods for the Persistence module: the EF context,
/// its concrete repositories, and the unit of work.
/// </summary>
public static class DependencyInjection
{
    /// <summary>
    /// Registers the SQLite-backed context, the unit of work and the repositories
    /// against <paramref name="databasePath"/>. Call
    /// <see cref="InitializeDatabaseAsync(IServiceProvider,CancellationToken)"/> on
    /// the built provider before the database is first used.
    /// </summary>
    public static IServiceCollection AddZensavexPersistence(
        this IServiceCollection services, string databasePath)
    {
        // Built once and shared by every scoped context.
        var connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            DefaultTimeout = 30,
            Pooling = true,
            ForeignKeys = true,
        }.ToString();

        // The migrations assembly is set to the context's own assembly, so migrations are found
        // wherever the context type is defined. The interceptor instance is created once here and
        // reused by every context built from these options.
        services.AddDbContext<ZensavexDbContext>(options =>
            options.UseSqlite(
                connectionString,
                static sqlite => sqlite.MigrationsAssembly(typeof(ZensavexDbContext).Assembly.GetName().Name))
                .AddInterceptors(new SqlitePragmaInterceptor()));

        // Scoped registrations share the scope's single ZensavexDbContext, so the unit of work and
        // repositories resolved in one scope see the same change tracker.
        services.AddScoped<IUnitOfWork, UnitOfWork>();
        services.AddScoped<IWorktreeRepository, WorktreeRepository>();
        services.AddScoped<IInboxPullRequestRepository, InboxPullRequestRepository>();
        services.AddScoped<IPullRequestRepository, PullRequestRepository>();
        services.AddScoped<ICommentFixJobRepository, CommentFixJobRepository>();
        services.AddScoped<IAssignedIssueRepository, AssignedIssueRepository>();
        services.AddScoped<ITicketRefStore, TicketRefStore>();
        services.AddScoped<IArchivedAgentNotificationStore, ArchivedAgentNotificationStore>();
        services.AddScoped<IFolderRepository, FolderRepository>();
        services.AddScoped<IFolderSessionRepository, FolderSessionRepository>();
        services.AddScoped<IReportDataSource, ReportDataSource>();
        services.AddScoped<IFolderSessionQueries, FolderSessionQueries>();
        return services;
    }

    /// <summary>
    /// Brings the database to the application's current schema with any pending
    /// EF Core migrations, and returns once it is at schema parity. The single
    /// composition-root seam for the startup database step.
    ///
    /// <para>
    /// Call once, on the built provider, before the services that share the file
    /// are first used. Otherwise, tables that a pending migration adds would still
    /// be missing.
    /// </para>
    /// </summary>
    public static Task InitializeDatabaseAsync(
        this IServiceProvider services,
        CancellationToken cancellationToken = default)
        => DatabaseInitializer.RunAsync(services, cancellationToken);
}
