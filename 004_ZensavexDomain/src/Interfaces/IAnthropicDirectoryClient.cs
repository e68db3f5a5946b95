using Zensavex.Domain.Dto.Catalog;

namespace Zensavex.Domain.Interfaces;

/// <summary>
/// Talks to the directory generator, not to plugins.claude.com itself.
///
/// The generator merely rehosts what is public on GitHub and already cached
/// nightly — see windows-claude-plugins-directory-pr and its CLAUDE.md for the
/// allowed-domain rules that force the hop. Zensavex just asks too many other
/// domains to hit vendor sites directly; this is the one relay it has to trust.
/// </summary>
public interface IAnthropicDirectoryClient
{
    /// <summary>
    /// The result comes wrapped in CatalogFetch, so failures arrive as outcomes rather than
    /// exceptions for callers to catch.
    /// </summary>
    Task<CatalogFetch<IReadOnlyList<DirectoryPluginListing>>> GetPluginsAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The etag lets a repeat fetch come back as NotModified. Null asks for a full fetch.
    /// </summary>
    Task<CatalogFetch<PluginStatsSnapshot>> GetPluginStatsAsync(
        string? etag,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Servers are fetched separately from plugins, and each has its own outcome.
    /// </summary>
    Task<CatalogFetch<IReadOnlyList<DirectoryServerListing>>> GetServersAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Fetches a hosted icon by the exact URL the listing carried. Nothing is
    /// derived from the URL or from <c>iconHash</c>: the generator folds that
    /// hash into a few bits, and in the current 93-entry set two icons share
    /// <c>4ab50e70cd2fc2a052edef75025e09bc</c>. Keying a cache off it would
    /// paint one plugin with another plugin's logo, silently.
    /// </summary>
    Task<CatalogFetch<byte[]>> GetIconAsync(
        string iconUrl,
        CancellationToken cancellationToken = default);
}
