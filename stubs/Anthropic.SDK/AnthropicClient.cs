// Stand-in for Anthropic.SDK's AnthropicClient (package Anthropic.SDK, not served here): holds the API
// key and an HttpClient, and sends the Messages call to the API base. The base is
// https://api.anthropic.com unless ANTHROPIC_BASE_URL names another.
using Anthropic.SDK.Messaging;

namespace Anthropic.SDK;

public class AnthropicClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly bool _ownsHttp;

    public AnthropicClient(string apiKey, HttpClient? client = null)
    {
        ApiKey = apiKey;
        _ownsHttp = client is null;
        _http = client ?? new HttpClient();
        var baseUrl = Environment.GetEnvironmentVariable("ANTHROPIC_BASE_URL");
        ApiBase = new Uri(string.IsNullOrWhiteSpace(baseUrl) ? "https://api.anthropic.com/" : baseUrl.TrimEnd('/') + "/");
        Messages = new MessagesEndpoint(this);
    }

    public string ApiKey { get; }

    public Uri ApiBase { get; }

    public MessagesEndpoint Messages { get; }

    internal HttpClient Http => _http;

    public void Dispose()
    {
        if (_ownsHttp) _http.Dispose();
    }
}
