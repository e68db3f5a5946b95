/*
 * Fetches a list of issue image references for one provider, using a token and optional base URL.
 */
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;

namespace Zensavex.Domain.Interfaces;

public interface IIssueImageFetcher
{
    Task<IReadOnlyList<FetchedImage>> FetchAsync(
        ProviderKind provider,
        string? baseUrl,
        string token,
        IReadOnlyList<IssueImageRef> images,
        CancellationToken cancellationToken = default);
}
