using Zensavex.Domain.Dto.Catalog;

namespace Zensavex.Domain.Interfaces;

/// <summary>
/// Each read returns a CatalogFetch so that an offline, oversized or refused fetch comes back as an
/// outcome value rather than being thrown.
/// </summary>
public interface IAnthropicDirectoryClient
{
    /// <summary>
    /// Takes no etag, so every call fetches the full plugin listing.
    /// </summary>
    Task<CatalogFetch<IReadOnlyList<DirectoryPluginListing>>> GetPluginsAsync(
        CancellationToken cancellationToken = default);
    /// <summary>
    /// The etag lets the server answer NotModified instead of sending the stats again.
    /// </summary>
    Task<CatalogFetch<PluginStatsSnapshot>> GetPluginStatsAsync(
        string etag,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes no etag, so every call fetches the full server listing.
    /// </summary>
    Task<CatalogFetch<IReadOnlyList<DirectoryServerListing>>> GetServersAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// One image from a pinned host, capped at 256 KiB and announcing no credential (ADR-0114).
    /// 'TooLarge' is the outcome a plugin icon gets in practice: the directory's own cards are
    /// 1180x500 JPEGs.
    /// </summary>
    Task<CatalogFetch<byte[]>> GetIconAsync(string iconUrl, CancellationToken cancellationToken = default);
}
