/*
 * Commits whatever the repositories staged, provided they share this ZensavexDbContext instance.
 */
using System.Threading;
using System.Threading.Tasks;
using Zensavex.Domain.Interfaces;

namespace Zensavex.Persistence;

/// <summary>
/// Wraps ZensavexDbContext and commits its pending changes.
/// </summary>
internal sealed class UnitOfWork : IUnitOfWork
{
    private readonly ZensavexDbContext _db;
    public UnitOfWork(ZensavexDbContext db) => _db = db;
    /// <summary>
    /// Returns the number of state entries written to the database, as reported by EF Core.
    /// </summary>
    public Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
        => _db.SaveChangesAsync(cancellationToken);
}
