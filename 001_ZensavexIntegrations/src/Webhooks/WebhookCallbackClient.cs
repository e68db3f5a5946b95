using System.Net;
using System.Net.Http.Headers;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Interfaces;
using Zensavex.Integrations.Http;

namespace Zensavex.Integrations.Webhooks;

/// <summary>
/// Delivers one webhook callback as a POST of its body. A public endpoint is reached through the
/// private-network guard, so a public URL cannot be pointed at this machine's network; a private
/// one (the operator's own network) is dialled directly. No redirect is followed. The verdict
/// separates "certainly not sent" (refused before connecting) from "maybe sent" (the connection
/// broke or timed out after the request may have left).
/// </summary>
public sealed class WebhookCallbackClient : IWebhookCallbackClient, IDisposable
{
    private readonly HttpClient _public;
    private readonly HttpClient _private;

    public WebhookCallbackClient()
        : this(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false, ConnectCallback = PrivateNetworkGuard.ConnectAsync },
               new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false })
    {
    }

    internal WebhookCallbackClient(HttpMessageHandler publicHandler, HttpMessageHandler privateHandler)
    {
        _public = new HttpClient(publicHandler) { Timeout = Timeout.InfiniteTimeSpan };
        _private = new HttpClient(privateHandler) { Timeout = Timeout.InfiniteTimeSpan };
    }

    public async Task<WebhookCallbackResult> SendAsync(WebhookCallbackRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.Url.Scheme != Uri.UriSchemeHttps && request.Url.Scheme != Uri.UriSchemeHttp)
            return new WebhookCallbackResult(WebhookCallbackOutcome.NotSent, Problem: "The endpoint is not an http(s) URL.");

        using var message = new HttpRequestMessage(HttpMethod.Post, request.Url) { Content = new ReadOnlyMemoryContent(request.Body) };
        message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        foreach (var (name, value) in request.Headers)
        {
            if (!message.Headers.TryAddWithoutValidation(name, value))
                message.Content.Headers.TryAddWithoutValidation(name, value);
        }

        using var timer = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timer.CancelAfter(request.Timeout);
        var http = request.Network == WebhookCallbackNetwork.Private ? _private : _public;
        try
        {
            using var response = await http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, timer.Token).ConfigureAwait(false);
            var retry = response.Headers.RetryAfter;
            TimeSpan? retryAfter = retry?.Delta ?? (retry?.Date is { } date ? date - DateTimeOffset.UtcNow : null);
            return new WebhookCallbackResult(WebhookCallbackOutcome.Answered, (int)response.StatusCode, retryAfter,
                response.IsSuccessStatusCode ? null : $"The endpoint answered {(int)response.StatusCode}.");
        }
        catch (Exception e) when (Find<BlockedAddressException>(e) is not null)
        {
            return new WebhookCallbackResult(WebhookCallbackOutcome.AddressRefused, Problem: "The endpoint resolves to a private address.");
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new WebhookCallbackResult(WebhookCallbackOutcome.MaybeSent, Problem: "The endpoint did not answer in time.");
        }
        catch (HttpRequestException e)
        {
            // A failure to resolve or connect happens before any byte of the request left.
            var notSent = e.HttpRequestError is HttpRequestError.NameResolutionError or HttpRequestError.ConnectionError
                || Find<System.Net.Sockets.SocketException>(e) is not null;
            return new WebhookCallbackResult(notSent ? WebhookCallbackOutcome.NotSent : WebhookCallbackOutcome.MaybeSent, Problem: e.Message);
        }
    }

    private static T? Find<T>(Exception? e) where T : Exception
    {
        for (; e is not null; e = e.InnerException)
            if (e is T found) return found;
        return null;
    }

    public void Dispose()
    {
        _public.Dispose();
        _private.Dispose();
    }
}
