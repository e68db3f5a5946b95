using Zensavex.Domain.Interfaces;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.Persistence;

/// <summary>
/// DI registration for EF Core and all repositories.
/// </summary>
public static class DependencyInjection
{
	/// <summary>
	/// Registers <see cref="ZensavexDbContext"/>, <see cref="UnitOfWork"/>,
	/// and all repository implementations with SQLite pointing at <paramref name="databasePath"/>.
	/// Also wires the connection pooling and the pragma interceptor.
	/// </summary>
	/// <param name="services">The service collection.</param>
	/// <param name="databasePath">Path to the SQLite database file, or <c>:memory:</c> for testing.</param>
	public static IServiceCollection AddZensavexPersistence(this IServiceCollection services, string databasePath)
	{
		// DefaultTimeout is in seconds and sets the wait for each command.
		var connectionString = new SqliteConnectionStringBuilder
		{
			DataSource = databasePath,
			DefaultTimeout = 30,
			Pooling = true,
			ForeignKeys = true,
		}.ToString();

		services.AddDbContext<ZensavexDbContext>(options =>
		{
			// Migrations are looked up in the assembly that defines ZensavexDbContext.
			options.UseSqlite(connectionString, sqlite =>
				sqlite.MigrationsAssembly(typeof(ZensavexDbContext).Assembly.GetName().Name!));
			// A single interceptor instance is shared by every context this registration creates.
			options.AddInterceptors(new SqlitePragmaInterceptor());
		});

		// Scoped so the unit of work and repositories in one scope resolve the same
		// ZensavexDbContext.
		services.AddScoped<IUnitOfWork, UnitOfWork>();

		services.AddScoped<IWorktreeRepository, Repositories.WorktreeRepository>();
		services.AddScoped<IInboxPullRequestRepository, Repositories.InboxPullRequestRepository>();
		services.AddScoped<IPullRequestRepository, Repositories.PullRequestRepository>();
		services.AddScoped<ICommentFixJobRepository, Repositories.CommentFixJobRepository>();
		services.AddScoped<IAssignedIssueRepository, Repositories.AssignedIssueRepository>();
		services.AddScoped<ITicketRefStore, Repositories.TicketRefStore>();
		services.AddScoped<IArchivedAgentNotificationStore, ArchivedAgentNotificationStore>();
		services.AddScoped<IFolderRepository, Repositories.FolderRepository>();
		services.AddScoped<IFolderSessionRepository, Repositories.FolderSessionRepository>();
		services.AddScoped<IStandaloneSessionRepository, Repositories.StandaloneSessionRepository>();
		services.AddScoped<IAccountSyncProblemStore, Repositories.AccountSyncProblemStore>();
		services.AddScoped<IReportDataSource, ReportDataSource>();
		services.AddScoped<IFolderSessionQueries, FolderSessionQueries>();

		return services;
	}

	/// <summary>
	/// Applies any pending EF Core migrations. Call this early at startup — the process
	/// boots against a partially-migrated database without it.
	/// </summary>
	public static Task InitializeDatabaseAsync(this IServiceProvider services, CancellationToken cancellationToken = default)
		=> DatabaseInitializer.RunAsync(services, cancellationToken);
}
