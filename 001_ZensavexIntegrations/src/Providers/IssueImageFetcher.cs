using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.Extensions.Logging;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;

namespace Zensavex.Integrations.Providers;

/// <summary>
/// Downloads the images an issue body shows. Redirects are walked here one hop at a time, so every
/// hop is dialled through the private-network guard again and the credential goes only to a hop on
/// the account's own host. An image on the operator's own Jira or Azure DevOps host goes over the
/// unguarded on-prem client, since that host is often an intranet address. The bytes must sniff as
/// an image; the extension comes from that sniff, never from the URL.
/// </summary>
internal sealed class IssueImageFetcher : IIssueImageFetcher
{
    internal const string PublicClientName = "zensavex-issue-images";
    internal const string OnPremClientName = "zensavex-issue-images-onprem";
    internal const int MaxRedirects = 5;
    internal const long MaxBytes = 10 * 1024 * 1024;
    internal static readonly TimeSpan PerImageTimeout = TimeSpan.FromSeconds(30);

    private readonly IHttpClientFactory _factory;
    private readonly ILogger<IssueImageFetcher> _logger;
    private readonly TimeProvider _time;

    public IssueImageFetcher(IHttpClientFactory factory, ILogger<IssueImageFetcher> logger, TimeProvider? timeProvider)
    {
        _factory = factory;
        _logger = logger;
        _time = timeProvider ?? TimeProvider.System;
    }

    public async Task<IReadOnlyList<FetchedImage>> FetchAsync(ProviderKind provider, string baseUrl, string token, IReadOnlyList<IssueImageRef> images, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(images);
        var tokenHost = TokenHostOf(provider, baseUrl);
        var results = new List<FetchedImage>(images.Count);
        foreach (var image in images)
        {
            cancellationToken.ThrowIfCancellationRequested();
            results.Add(await FetchOneAsync(provider, tokenHost, token, image.Url, cancellationToken).ConfigureAwait(false));
        }
        return results;
    }

    /// <summary>The one host the account's credential may be sent to: the account's own.</summary>
    internal static string? TokenHostOf(ProviderKind provider, string? baseUrl)
    {
        if (Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri)) return uri.IdnHost;
        return provider switch
        {
            ProviderKind.GitHub => "github.com",
            ProviderKind.GitLab => "gitlab.com",
            ProviderKind.AzureDevOps => "dev.azure.com",
            _ => null,
        };
    }

    private async Task<FetchedImage> FetchOneAsync(ProviderKind provider, string? tokenHost, string token, string url, CancellationToken cancellationToken)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var current) || (current.Scheme != Uri.UriSchemeHttps && current.Scheme != Uri.UriSchemeHttp))
            return Failed(url, ImageFetchOutcome.PermanentFailure);

        using var timer = new CancellationTokenSource(PerImageTimeout, _time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timer.Token);
        try
        {
            for (var hop = 0; hop <= MaxRedirects; hop++)
            {
                var onOwnHost = tokenHost is not null && string.Equals(current.IdnHost, tokenHost, StringComparison.OrdinalIgnoreCase);
                var onPrem = onOwnHost && provider is ProviderKind.Jira or ProviderKind.AzureDevOps;
                var http = _factory.CreateClient(onPrem ? OnPremClientName : PublicClientName);

                using var request = new HttpRequestMessage(HttpMethod.Get, current);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("image/*"));
                // The credential rides only to the account's own host, and never over plain http.
                if (onOwnHost && !string.IsNullOrEmpty(token) && (current.Scheme == Uri.UriSchemeHttps || onPrem))
                    request.Headers.Authorization = AuthorizationFor(provider, token);

                using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false);
                if ((int)response.StatusCode is >= 300 and < 400 && response.Headers.Location is { } location)
                {
                    current = location.IsAbsoluteUri ? location : new Uri(current, location);
                    if (current.Scheme != Uri.UriSchemeHttps && current.Scheme != Uri.UriSchemeHttp) return Failed(url, ImageFetchOutcome.PermanentFailure);
                    continue;
                }
                if (!response.IsSuccessStatusCode)
                {
                    var transient = response.StatusCode is HttpStatusCode.TooManyRequests or HttpStatusCode.RequestTimeout || (int)response.StatusCode >= 500;
                    return Failed(url, transient ? ImageFetchOutcome.TransientFailure : ImageFetchOutcome.PermanentFailure);
                }
                if (response.Content.Headers.ContentLength > MaxBytes) return Failed(url, ImageFetchOutcome.PermanentFailure);

                var bytes = await ReadCappedAsync(response.Content, linked.Token).ConfigureAwait(false);
                if (bytes is null) return Failed(url, ImageFetchOutcome.PermanentFailure);
                var extension = Sniff(bytes);
                return extension is null
                    ? Failed(url, ImageFetchOutcome.PermanentFailure)
                    : new FetchedImage(url, bytes, extension, ImageFetchOutcome.Success);
            }
            return Failed(url, ImageFetchOutcome.PermanentFailure);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return Failed(url, ImageFetchOutcome.TransientFailure);
        }
        catch (HttpRequestException e)
        {
            _logger.LogInformation("Issue image {Host} failed: {Error}", current.Host, e.GetType().Name);
            // A refused address will be refused again; a network failure may pass later.
            return Failed(url, e is Http.BlockedAddressException ? ImageFetchOutcome.PermanentFailure : ImageFetchOutcome.TransientFailure);
        }
    }

    private static AuthenticationHeaderValue AuthorizationFor(ProviderKind provider, string token) => provider switch
    {
        // Jira Cloud's composite email:token and an Azure DevOps token go as Basic.
        ProviderKind.Jira when token.Contains(':') => new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(token))),
        ProviderKind.AzureDevOps when !AzureDevOpsProvider.IsEntraAccessToken(token) => new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(":" + token))),
        _ => new("Bearer", token),
    };

    private static async Task<byte[]?> ReadCappedAsync(HttpContent content, CancellationToken cancellationToken)
    {
        await using var stream = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
        {
            if (buffer.Length + read > MaxBytes) return null;
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }

    /// <summary>The image type by its leading bytes: png, jpg, gif, webp, bmp or svg; null for anything else.</summary>
    internal static string? Sniff(byte[] b)
    {
        if (b.Length >= 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47) return ".png";
        if (b.Length >= 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return ".jpg";
        if (b.Length >= 6 && b[0] == 'G' && b[1] == 'I' && b[2] == 'F' && b[3] == '8') return ".gif";
        if (b.Length >= 12 && b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F' && b[8] == 'W' && b[9] == 'E' && b[10] == 'B' && b[11] == 'P') return ".webp";
        if (b.Length >= 2 && b[0] == 'B' && b[1] == 'M') return ".bmp";
        var head = Encoding.UTF8.GetString(b, 0, Math.Min(b.Length, 512)).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
        if (head.StartsWith("<svg", StringComparison.OrdinalIgnoreCase)
            || (head.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase) && head.Contains("<svg", StringComparison.OrdinalIgnoreCase)))
            return ".svg";
        return null;
    }

    private static FetchedImage Failed(string url, ImageFetchOutcome outcome) => new(url, [], null, outcome);
}
