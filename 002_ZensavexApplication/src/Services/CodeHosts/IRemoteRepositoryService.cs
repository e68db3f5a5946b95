using Zensavex.Application.Dto;

namespace Zensavex.Application.Services.CodeHosts;

/// <summary>
/// The repositories the user can reach on a connected code host, for the clone picker
/// (see <see cref="RemoteRepositoryService"/>).
/// </summary>
public interface IRemoteRepositoryService
{
    /// <summary>The connected accounts that are code hosts, in the account service's order.</summary>
    Task<IReadOnlyList<CodeHostAccount>> ListCodeHostAccountsAsync(CancellationToken cancellationToken = default);

    /// <summary>The account's repositories as the host lists them; throws <see cref="RemoteRepositoryListException"/> when it can't be listed.</summary>
    IAsyncEnumerable<RemoteRepositoryItem> StreamAsync(Guid accountId, CancellationToken cancellationToken = default);
}
