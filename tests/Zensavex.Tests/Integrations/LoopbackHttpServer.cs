using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Zensavex.Tests.Integrations;

/// <summary>
/// A small HTTP server on 127.0.0.1 for the provider tests: answers each request from a handler
/// and records what it was asked.
/// </summary>
internal sealed class LoopbackHttpServer : IDisposable
{
    private readonly HttpListener _listener;
    private readonly Func<HttpListenerRequest, (int Status, string Body)> _handler;
    private readonly Task _loop;

    public LoopbackHttpServer(Func<HttpListenerRequest, (int Status, string Body)> handler)
    {
        _handler = handler;
        _listener = StartOnFreePort(out var baseUrl);
        BaseUrl = baseUrl;
        _loop = Task.Run(LoopAsync);
    }

    public string BaseUrl { get; }

    /// <summary>
    /// A listener on a free port of 127.0.0.1. A free port is found by binding port 0; another test
    /// may take it before the listener does, so a taken port is tried again with a new one.
    /// </summary>
    internal static HttpListener StartOnFreePort(out string baseUrl)
    {
        for (var attempt = 0; ; attempt++)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            baseUrl = $"http://127.0.0.1:{port}";
            var listener = new HttpListener();
            listener.Prefixes.Add(baseUrl + "/");
            try
            {
                listener.Start();
                return listener;
            }
            catch (HttpListenerException) when (attempt < 10)
            {
                listener.Close();
            }
        }
    }

    /// <summary>Each request as "METHOD path?query", with its Authorization header.</summary>
    public ConcurrentQueue<(string Line, string? Authorization)> Requests { get; } = new();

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
            Requests.Enqueue(($"{context.Request.HttpMethod} {context.Request.Url!.PathAndQuery}", context.Request.Headers["Authorization"]));
            var (status, body) = _handler(context.Request);
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        // Close alone stops the listener; a Stop before it would release the port and then try to
        // bind it again on Close, which fails once another test holds that port.
        try
        {
            _listener.Close();
        }
        catch (HttpListenerException)
        {
        }
    }
}
