/*
 * Commits every pending change tracked by the context, such as entities staged with Add, and
 * returns the number of rows written.
 */
using Zensavex.Domain.Interfaces;

namespace Zensavex.Persistence;

internal sealed class UnitOfWork : IUnitOfWork
{
    private readonly ZensavexDbContext _db;

    public UnitOfWork(ZensavexDbContext db)
    {
        _db = db;
    }

    public Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        return _db.SaveChangesAsync(cancellationToken);
    }
}
