using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Zensavex.Persistence;

/// <summary>
/// Factory used by EF Core tooling (`dotnet ef migrations add`, `dotnet ef
/// database update`, `dotnet ef migrations remove`) to instantiate the
/// context OUTSIDE of an ASP.NET request lifetime.
/// </summary>
/// <remarks>
/// EF Core tooling looks for an `IDesignTimeDbContextFactory&lt;TContext&gt;`
/// implementation when it needs a context but doesn't have a host. Keeping
/// this factory in the Persistence assembly co-locates design-time wiring
/// with the runtime extension methods that compose the same context.
/// </remarks>
public class DesignTimeDbContextFactory
    : IDesignTimeDbContextFactory<ZensavexDbContext>
{
    public ZensavexDbContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<ZensavexDbContext>();
        // The migrations assembly matches the runtime registration, so tooling writes and reads
        // migrations in the same assembly the application applies them from.
        optionsBuilder.UseSqlite(
            "Data Source=zensavex-design.db",
            static sqlite => sqlite.MigrationsAssembly(
                typeof(ZensavexDbContext).Assembly.GetName().Name));

        return new ZensavexDbContext(optionsBuilder.Options);
    }
}
