using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;

namespace Zensavex.Domain.Interfaces;

/// <summary>
/// The repositories one code-host account can reach, streamed page by page.
/// </summary>
public interface IProviderRepositoryCatalog
{
    ProviderKind Kind { get; }

    /// <summary>A null <paramref name="baseUrl"/> means the provider's default host.</summary>
    IAsyncEnumerable<RemoteRepository> ListRepositoriesAsync(string token, string? baseUrl, CancellationToken cancellationToken = default);
}
