/*
 * Single contract for saving pending changes; it returns an int.
 */
namespace Zensavex.Domain.Interfaces;

public interface IUnitOfWork
{
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}
