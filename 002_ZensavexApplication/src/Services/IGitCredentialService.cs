/*
 * Declares credential operations that take no repository id: reading an overview and the hosts
 * with stored HTTPS tokens, setting a credential helper or SSH key path, and clearing the SSH key
 * or one host's HTTPS token.
 */
using Zensavex.Application.Dto;

namespace Zensavex.Application.Services;

public interface IGitCredentialService
{
    Task<GitCredentialOverview> GetOverviewAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<string>> GetStoredHttpsTokenHostsAsync(CancellationToken cancellationToken = default);
    Task ClearHttpsPatAsync(string host, CancellationToken cancellationToken = default);
    Task SetCredentialHelperAsync(string helper, CancellationToken cancellationToken = default);
    Task SetSshKeyAsync(string keyPath, CancellationToken cancellationToken = default);
    Task ClearSshKeyAsync(CancellationToken cancellationToken = default);
}
