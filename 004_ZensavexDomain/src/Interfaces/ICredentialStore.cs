/*
 * Async secret store keyed by string, with one secret per key to set, get or delete.
 */
namespace Zensavex.Domain.Interfaces;

public interface ICredentialStore
{
    Task SetAsync(string key, string secret, CancellationToken cancellationToken = default);

    /// <summary>
    /// The result is nullable, so callers handle a null secret.
    /// </summary>
    Task<string?> GetAsync(string key, CancellationToken cancellationToken = default);

    Task DeleteAsync(string key, CancellationToken cancellationToken = default);
}
