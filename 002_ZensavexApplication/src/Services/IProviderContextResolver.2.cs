using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;

namespace Zensavex.Application.Services;

/// <summary>
/// Builds a <see cref="ProviderContext"/> for an <see cref="IntegrationAccount"/>.
/// </summary>
public interface IProviderContextResolver
{
    /// <summary>Resolve for an account already loaded into the caller's EF change tracker.</summary>
    Task<ProviderContext> ResolveForAccountAsync(IntegrationAccount account, CancellationToken cancellationToken = default);

    /// <summary>Convenience overload — looks up the account by ID before resolving.</summary>
    Task<ProviderContext> ResolveByAccountIdAsync(Guid integrationAccountId, CancellationToken cancellationToken = default);
}
