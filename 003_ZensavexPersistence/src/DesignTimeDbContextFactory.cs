using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Zensavex.Persistence;

/// <summary>
/// Design-time factory for EF Core migration scaffolding.
/// </summary>
public class DesignTimeDbContextFactory : IDesignTimeDbContextFactory<ZensavexDbContext>
{
	/// <inheritdoc />
	public ZensavexDbContext CreateDbContext(string[] args)
	{
		var optionsBuilder = new DbContextOptionsBuilder<ZensavexDbContext>();
		// Used only by EF tooling; this relative file is separate from the runtime path that
		// AddZensavexPersistence receives.
		optionsBuilder.UseSqlite("Data Source=zensavex-design.db", sqlite =>
			sqlite.MigrationsAssembly(typeof(ZensavexDbContext).Assembly.GetName().Name!));
		return new ZensavexDbContext(optionsBuilder.Options);
	}
}
