// Stand-in for the code-host and tracker servers (GitHub REST as Octokit calls it, GitLab v4, Jira,
// Linear GraphQL, YouTrack, Azure DevOps). It knows no provider: the run's data file lists routes,
//   { "routes": [ { "method": "GET", "path": "/repos/o/r/pulls", "query": "state=open",
//                   "bodyContains": "issueUpdate", "status": 200, "headers": { "X-OAuth-Scopes": "repo" },
//                   "body": { ... } } ] }
// (a route with "bodyBase64" in place of "body" answers those bytes, e.g. an issue's image),
// and each request gets the first route whose method and path match (path "*" segments match any one
// segment, a trailing "/**" any rest), whose "query" pairs are all in the query string and whose
// "bodyContains" text is in the request body (how the GraphQL calls, all POSTs to one path, are told
// apart). An unmatched call gets 404 with a JSON message. Every request is recorded (Requests), so a run
// can see the writes it made (an issue's status change, a comment, a created PR).
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zensavex.Stubs.CodeHostServer;

public sealed record RecordedRequest(string Method, string Path, string Query, string Body);

public sealed class CodeHostStandIn : IDisposable
{
    private readonly HttpListener _listener;
    private readonly JsonArray _routes;
    private readonly ConcurrentQueue<RecordedRequest> _requests = new();

    private CodeHostStandIn(HttpListener listener, JsonArray routes, string baseUrl)
    {
        _listener = listener;
        _routes = routes;
        BaseUrl = baseUrl;
    }

    /// <summary>http://127.0.0.1:PORT/ (with the trailing slash).</summary>
    public string BaseUrl { get; }

    public IReadOnlyList<RecordedRequest> Requests => _requests.ToArray();

    public static CodeHostStandIn Start(string dataJson, int port = 0)
    {
        var routes = JsonNode.Parse(dataJson)?["routes"]?.AsArray() ?? new JsonArray();
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        var baseUrl = $"http://127.0.0.1:{port}/";
        var listener = new HttpListener();
        listener.Prefixes.Add(baseUrl);
        listener.Start();
        var server = new CodeHostStandIn(listener, routes, baseUrl);
        _ = Task.Run(server.ServeAsync);
        return server;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception) when (!_listener.IsListening) { return; }
            catch (HttpListenerException) { return; }
            catch (ObjectDisposedException) { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        string body;
        using (var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? Encoding.UTF8))
            body = reader.ReadToEnd();
        var path = request.Url!.AbsolutePath;
        var query = Uri.UnescapeDataString(request.Url.Query.TrimStart('?'));
        _requests.Enqueue(new RecordedRequest(request.HttpMethod, path, query, body));

        var route = _routes.OfType<JsonObject>().FirstOrDefault(r => Matches(r, request.HttpMethod, path, query, body));
        var response = context.Response;
        try
        {
            if (route is null)
            {
                Write(response, 404, JsonSerializer.Serialize(new { message = $"Not Found: {request.HttpMethod} {path}" }));
                return;
            }
            if (route["headers"] is JsonObject headers)
                foreach (var (name, value) in headers)
                    response.Headers[name] = value?.ToString();
            var status = route["status"]?.GetValue<int>() ?? 200;
            if (route["bodyBase64"]?.GetValue<string>() is { } base64)
            {
                // A binary body (an image an issue shows) goes out as its bytes, typed by the route's headers.
                Write(response, status, Convert.FromBase64String(base64));
                return;
            }
            Write(response, status, route["body"]?.ToJsonString() ?? (status == 204 ? "" : "{}"));
        }
        catch (HttpListenerException) { }
    }

    private static bool Matches(JsonObject route, string method, string path, string query, string body)
    {
        var wantMethod = route["method"]?.GetValue<string>() ?? "GET";
        if (!string.Equals(wantMethod, method, StringComparison.OrdinalIgnoreCase))
            return false;
        if (!PathMatches(route["path"]?.GetValue<string>() ?? "/", path))
            return false;
        if (route["query"]?.GetValue<string>() is { Length: > 0 } wantQuery)
        {
            var pairs = query.Split('&', StringSplitOptions.RemoveEmptyEntries);
            if (!wantQuery.Split('&', StringSplitOptions.RemoveEmptyEntries).All(q => pairs.Contains(q, StringComparer.OrdinalIgnoreCase)))
                return false;
        }
        if (route["bodyContains"]?.GetValue<string>() is { Length: > 0 } text && !body.Contains(text, StringComparison.Ordinal))
            return false;
        return true;
    }

    private static bool PathMatches(string pattern, string path)
    {
        var want = pattern.Trim('/').Split('/');
        var got = path.Trim('/').Split('/');
        for (var i = 0; i < want.Length; i++)
        {
            if (want[i] == "**")
                return true;
            if (i >= got.Length)
                return false;
            if (want[i] != "*" && !string.Equals(want[i], Uri.UnescapeDataString(got[i]), StringComparison.OrdinalIgnoreCase))
                return false;
        }
        return want.Length == got.Length;
    }

    private static void Write(HttpListenerResponse response, int status, string json)
    {
        var bytes = Encoding.UTF8.GetBytes(json);
        if (bytes.Length > 0)
            response.ContentType = "application/json; charset=utf-8";
        Write(response, status, bytes);
    }

    private static void Write(HttpListenerResponse response, int status, byte[] bytes)
    {
        response.StatusCode = status;
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
        response.Close();
    }

    public void Dispose()
    {
        if (_listener.IsListening)
            _listener.Stop();
        _listener.Close();
    }
}
