// Stand-in for Anthropic.SDK.Messaging (package Anthropic.SDK, not served here): the Messages API call
// (POST {base}/v1/messages) and the request and answer shapes Zensavex uses.
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Anthropic.SDK.Messaging;

public enum RoleType
{
    User,
    Assistant,
}

public class SystemMessage
{
    public SystemMessage(string text) => Text = text;

    public string Text { get; set; }
}

public class Message
{
    public Message() { }

    public Message(RoleType role, string text)
    {
        Role = role;
        Content = text;
    }

    public RoleType Role { get; set; }

    public string Content { get; set; } = string.Empty;

    /// <summary>The message's text.</summary>
    public override string ToString() => Content;
}

public class MessageParameters
{
    public string Model { get; set; } = string.Empty;
    public int MaxTokens { get; set; }
    public List<SystemMessage>? System { get; set; }
    public List<Message> Messages { get; set; } = new();
    public bool? Stream { get; set; }
}

public class MessageResponse
{
    public string? Id { get; set; }
    public string? Model { get; set; }
    public string? StopReason { get; set; }

    /// <summary>The answer's text blocks joined, as one assistant message.</summary>
    public Message Message { get; set; } = new() { Role = RoleType.Assistant };
}

public class MessagesEndpoint
{
    private readonly AnthropicClient _client;

    internal MessagesEndpoint(AnthropicClient client) => _client = client;

    public async Task<MessageResponse> GetClaudeMessageAsync(MessageParameters parameters, CancellationToken ctx = default)
    {
        var body = new JsonObject
        {
            ["model"] = parameters.Model,
            ["max_tokens"] = parameters.MaxTokens,
            ["stream"] = parameters.Stream ?? false,
            ["messages"] = new JsonArray(parameters.Messages.Select(m => (JsonNode)new JsonObject
            {
                ["role"] = m.Role == RoleType.User ? "user" : "assistant",
                ["content"] = m.Content,
            }).ToArray()),
        };
        if (parameters.System is { Count: > 0 } system)
        {
            body["system"] = new JsonArray(system.Select(s => (JsonNode)new JsonObject
            {
                ["type"] = "text",
                ["text"] = s.Text,
            }).ToArray());
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_client.ApiBase, "v1/messages"))
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        request.Headers.Add("x-api-key", _client.ApiKey);
        request.Headers.Add("anthropic-version", "2023-06-01");
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        using var response = await _client.Http.SendAsync(request, ctx).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(ctx).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Anthropic API answered {(int)response.StatusCode}: {text}", null, response.StatusCode);

        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;
        var result = new MessageResponse
        {
            Id = root.TryGetProperty("id", out var id) ? id.GetString() : null,
            Model = root.TryGetProperty("model", out var model) ? model.GetString() : null,
            StopReason = root.TryGetProperty("stop_reason", out var stop) && stop.ValueKind == JsonValueKind.String ? stop.GetString() : null,
        };
        var sb = new StringBuilder();
        if (root.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.Array)
        {
            foreach (var block in content.EnumerateArray())
            {
                if (block.TryGetProperty("type", out var type) && type.GetString() == "text"
                    && block.TryGetProperty("text", out var t))
                    sb.Append(t.GetString());
            }
        }
        result.Message.Content = sb.ToString();
        return result;
    }
}
