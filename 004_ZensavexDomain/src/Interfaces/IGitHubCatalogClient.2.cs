using Zensavex.Domain.Dto.Catalog;

namespace Zensavex.Domain.Interfaces;

/// <summary>
/// Every call returns an outcome rather than throwing for an expected network condition.
/// </summary>
public interface IGitHubCatalogClient
{
    /// <summary>
    /// The etag allows NotModified; the token is optional, so the read can run anonymously.
    /// </summary>
    Task<CatalogFetch<GitHubRepoStars>> GetStarsAsync(
        string owner,
        string repo,
        string etag,
        string? token,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// A ref as GitHub spells it, to the commit SHA (1.9.0 catalog v2). A full 40-hex SHA answers
    /// without a network read (ADR-0106); anything else is one read against the public endpoint.
    /// </summary>
    Task<CatalogFetch<string>> ResolveCommitAsync(
        string owner,
        string repo,
        string gitRef,
        string? token,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Check Truncated before treating the entries as the whole tree.
    /// </summary>
    Task<CatalogFetch<GitHubTree>> GetTreeAsync(
        string owner,
        string repo,
        string commitSha,
        string? token,
        CancellationToken cancellationToken = default);

    /// <summary>One blob's bytes, capped at `maxBytes` (1.9.0 catalog v2). `TooLarge` covers both the
    /// pre-check and a body that overran it; the body carries no credential.</summary>
    Task<CatalogFetch<byte[]>> GetRawFileAsync(
        string owner,
        string repo,
        string commitSha,
        string path,
        int maxBytes,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Streams the `codeload` codebase archive into `destination` without ever holding it in
    /// memory, bounded both by the stream's own `maxBytes` refusal (`TooLarge`, mid-copy) and by
    /// the 100 MB guaranteed codeload contract above it (ADR-0115). Success is the byte count
    /// written. Codeload is not an `api.github.com` endpoint: it answers 403 to an `Accept:
    /// application/vnd.github+json` header and 401 to `Authorization: Bearer` at once, so this
    /// request carries neither header GitHubCatalogClient sends everywhere else (ADR-0113);
    /// anonymous-only access requires no forwarding of any credential.
    /// </summary>
    Task<CatalogFetch<long>> DownloadArchiveAsync(
        string owner,
        string repo,
        string commitSha,
        Stream destination,
        long maxBytes,
        CancellationToken cancellationToken = default);
}
