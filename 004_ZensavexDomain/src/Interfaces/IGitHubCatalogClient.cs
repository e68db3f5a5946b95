using Zensavex.Domain.Dto.Catalog;

namespace Zensavex.Domain.Interfaces;

/// <summary>
/// Talks to GitHub's public API. Everything is unauthenticated — the directory
/// cache is exactly the programmatic access GitHub's terms of service say
/// anyone may use, and an optional token would turn this into a hosted
/// service to somebody's account.
///
/// Deliberately non-enterprise: a host that is not github.com, or a repository
/// that is not served from github.com, is refused at the seam itself rather
/// than trusted to callers (ADR 4138 §1).
/// </summary>
public interface IGitHubCatalogClient
{
    /// <summary>Repository metadata — the register's (stars, push date) pair.</summary>
    Task<CatalogFetch<GitHubRepoStars>> GetStarsAsync(
        string owner,
        string repo,
        string? etag,
        string? token,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Resolves a ref (branch, tag, or full sha alike) to a 40-char commit sha.
    /// Branches are never trusted as content names: what gets installed later
    /// is tied to the resolved sha (ADR 4138 Test plan), so this — not a tree or
    /// raw read — is where a branch or tag becomes an immutable name.
    /// </summary>
    Task<CatalogFetch<string>> ResolveCommitAsync(
        string owner,
        string repo,
        string gitRef,
        string? token,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The tree for a 40-char commit sha passed directly. This does not resolve a
    /// branch or tag — resolve one with <see cref="ResolveCommitAsync"/> first.
    /// </summary>
    Task<CatalogFetch<GitHubTree>> GetTreeAsync(
        string owner,
        string repo,
        string commitSha,
        string? token,
        CancellationToken cancellationToken = default);

    /// <summary>First <paramref name="maxBytes"/> of a raw file, stopping there.</summary>
    Task<CatalogFetch<byte[]>> GetRawFileAsync(
        string owner,
        string repo,
        string commitSha,
        string path,
        int maxBytes,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The repository tarball, streamed into <paramref name="destination"/>.
    /// Returns the byte count actually written. <paramref name="maxBytes"/> is
    /// the decompressed ceiling — the caller must not trust the download's own
    /// size (ADR 4138 §5.4b's member cap).
    /// </summary>
    Task<CatalogFetch<long>> DownloadArchiveAsync(
        string owner,
        string repo,
        string commitSha,
        Stream destination,
        long maxBytes,
        CancellationToken cancellationToken = default);
}
