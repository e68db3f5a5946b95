using System.Collections.Concurrent;
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Zensavex.Integrations.Catalog;

namespace Zensavex.Tests.SkillCatalog;

/// <summary>
/// One listener on 127.0.0.1 standing in for every catalog host. The catalog clients keep their
/// own https URLs (and their guard checks them); the connection under the guard is pointed here,
/// with the host as the first path segment, so each document is served by "host/path".
/// </summary>
internal sealed class CatalogHostsListener : IDisposable
{
    private readonly HttpListener _listener;
    private readonly Task _loop;

    public CatalogHostsListener()
    {
        _listener = Integrations.LoopbackHttpServer.StartOnFreePort(out var baseUrl);
        BaseUrl = baseUrl;
        _loop = Task.Run(LoopAsync);
    }

    public string BaseUrl { get; }

    /// <summary>"host/path?query" → status and body. A missing document is a 404.</summary>
    public ConcurrentDictionary<string, (int Status, byte[] Body)> Documents { get; } = new();

    /// <summary>When set, every request is answered with this status (a host that is down).</summary>
    public int? FailAll { get; set; }

    public void Serve(string hostAndPath, string body) => Documents[hostAndPath] = (200, System.Text.Encoding.UTF8.GetBytes(body));

    public void Serve(string hostAndPath, byte[] body) => Documents[hostAndPath] = (200, body);

    /// <summary>The catalog's two named connections, pointed at this listener.</summary>
    public IServiceCollection PointCatalogClientsHere(IServiceCollection services)
    {
        foreach (var name in new[] { CatalogHttp.AnonymousClientName, CatalogHttp.GitHubClientName })
        {
            services.AddHttpClient(name).ConfigurePrimaryHttpMessageHandler(() => new ToListener(BaseUrl));
        }
        return services;
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            catch (HttpListenerException)
            {
                return;
            }
            var key = context.Request.Url!.PathAndQuery.TrimStart('/');
            var (status, body) = FailAll is { } failed ? (failed, Array.Empty<byte>())
                : Documents.TryGetValue(key, out var document) ? document : (404, Array.Empty<byte>());
            context.Response.StatusCode = status;
            context.Response.ContentLength64 = body.Length;
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        try
        {
            _listener.Close();
        }
        catch (HttpListenerException)
        {
        }
    }

    /// <summary>Sends what passed the catalog guard to the listener instead of its host.</summary>
    private sealed class ToListener(string baseUrl) : DelegatingHandler(new SocketsHttpHandler { AllowAutoRedirect = false })
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var original = request.RequestUri!;
            request.RequestUri = new Uri(baseUrl + "/" + original.IdnHost + original.PathAndQuery);
            return base.SendAsync(request, cancellationToken);
        }
    }
}
