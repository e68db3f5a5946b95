using System.Text.Json;
using Microsoft.Extensions.Logging;
using Zensavex.Domain.Dto.Catalog;
using Zensavex.Domain.Interfaces;
using static Zensavex.Integrations.Catalog.CatalogFetchSupport;

namespace Zensavex.Integrations.Catalog;

/// <summary>
/// The anonymous reads of the plugin and server directory and of the plugin statistics, on the
/// anonymous catalog client (its allowlist and the private-network guard apply to every request,
/// icons included). Every read answers a <see cref="CatalogFetch{T}"/>.
/// </summary>
/// <remarks>
/// The first commit names the hosts (<see cref="CatalogHttp"/>) but not the documents' paths; the
/// paths below are this build's.
/// </remarks>
internal sealed class AnthropicDirectoryClient : IAnthropicDirectoryClient
{
    internal const string PluginsUrl = "https://" + CatalogHttp.AnthropicApiHost + "/v1/directory/plugins";
    internal const string ServersUrl = "https://" + CatalogHttp.AnthropicApiHost + "/v1/directory/servers";
    internal const string StatsUrl = "https://" + CatalogHttp.StatsHost + "/zensavex-directory/plugin-stats.json";
    internal const int MaxIconBytes = 256 * 1024;
    private const int MaxListingBytes = 8 * 1024 * 1024;
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IHttpClientFactory _factory;
    private readonly ILogger<AnthropicDirectoryClient>? _logger;

    public AnthropicDirectoryClient(IHttpClientFactory factory, ILogger<AnthropicDirectoryClient>? logger)
    {
        _factory = factory;
        _logger = logger;
    }

    public Task<CatalogFetch<IReadOnlyList<DirectoryPluginListing>>> GetPluginsAsync(CancellationToken cancellationToken = default) =>
        ListAsync<DirectoryPluginListing>(PluginsUrl, "plugins", cancellationToken);

    public Task<CatalogFetch<IReadOnlyList<DirectoryServerListing>>> GetServersAsync(CancellationToken cancellationToken = default) =>
        ListAsync<DirectoryServerListing>(ServersUrl, "servers", cancellationToken);

    public Task<CatalogFetch<PluginStatsSnapshot>> GetPluginStatsAsync(string? etag, CancellationToken cancellationToken = default) =>
        GitHubCatalogClient.FetchAsync(_factory, _logger, CatalogHttp.AnonymousClientName, HttpMethod.Get, StatsUrl, etag, null, "application/json", Timeout,
            async (response, ct) =>
            {
                var (bytes, tooLarge) = await ReadCappedAsync(response.Content, MaxListingBytes, ct).ConfigureAwait(false);
                if (tooLarge) return CatalogFetch<PluginStatsSnapshot>.Fail(CatalogFetchOutcome.TooLarge, TooLargeDetail);
                var stats = JsonSerializer.Deserialize<PluginStatsSnapshot>(bytes!, Json);
                return stats?.ByPluginKey is null
                    ? CatalogFetch<PluginStatsSnapshot>.Fail(CatalogFetchOutcome.ShapeChanged, ShapeDetail)
                    : CatalogFetch<PluginStatsSnapshot>.Ok(stats, ETagOf(response));
            }, cancellationToken);

    public Task<CatalogFetch<byte[]>> GetIconAsync(string iconUrl, CancellationToken cancellationToken = default)
    {
        if (!Uri.TryCreate(iconUrl, UriKind.Absolute, out _))
            return Task.FromResult(CatalogFetch<byte[]>.Fail(CatalogFetchOutcome.Refused, "not an absolute URL"));
        return GitHubCatalogClient.FetchAsync(_factory, _logger, CatalogHttp.AnonymousClientName, HttpMethod.Get, iconUrl, null, null, null, Timeout,
            async (response, ct) =>
            {
                var (bytes, tooLarge) = await ReadCappedAsync(response.Content, MaxIconBytes, ct).ConfigureAwait(false);
                return tooLarge ? CatalogFetch<byte[]>.Fail(CatalogFetchOutcome.TooLarge, TooLargeDetail) : CatalogFetch<byte[]>.Ok(bytes!);
            }, cancellationToken);
    }

    /// <summary>A listing document: a JSON array, or an object holding the array under <paramref name="property"/>.</summary>
    private Task<CatalogFetch<IReadOnlyList<T>>> ListAsync<T>(string url, string property, CancellationToken cancellationToken) =>
        GitHubCatalogClient.FetchAsync(_factory, _logger, CatalogHttp.AnonymousClientName, HttpMethod.Get, url, null, null, "application/json", Timeout,
            async (response, ct) =>
            {
                var (bytes, tooLarge) = await ReadCappedAsync(response.Content, MaxListingBytes, ct).ConfigureAwait(false);
                if (tooLarge) return CatalogFetch<IReadOnlyList<T>>.Fail(CatalogFetchOutcome.TooLarge, TooLargeDetail);
                using var doc = TryParse(bytes!);
                var list = doc?.RootElement is { ValueKind: JsonValueKind.Array } root ? root
                    : doc is not null ? Arr(doc.RootElement, property) : null;
                if (list is null) return CatalogFetch<IReadOnlyList<T>>.Fail(CatalogFetchOutcome.ShapeChanged, ShapeDetail);
                var items = list.Value.Deserialize<List<T>>(Json);
                return items is null
                    ? CatalogFetch<IReadOnlyList<T>>.Fail(CatalogFetchOutcome.ShapeChanged, ShapeDetail)
                    : CatalogFetch<IReadOnlyList<T>>.Ok(items);
            }, cancellationToken);
}
