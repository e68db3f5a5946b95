/*
 * Sends one system prompt and one user prompt to Anthropic's Messages API as a single non-streamed
 * request and returns the reply text. The client is built once in the constructor, and
 * CompleteAsync throws if no key was found.
 */
using Anthropic.SDK;
using Anthropic.SDK.Messaging;
using Zensavex.Domain.Interfaces;

namespace Zensavex.Integrations.Ai;

public class AnthropicApiProvider : IAiProvider
{
    private readonly AnthropicClient? _client;

    public AnthropicApiProvider(string apiKey)
    {
        // Only a null apiKey falls back to the environment variable, so an empty or blank apiKey
        // leaves the provider unconfigured.
        var key = apiKey ?? Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY");
        if (!string.IsNullOrWhiteSpace(key))
            _client = new AnthropicClient(key);
    }

    public bool IsConfigured => _client is not null;

    public async Task<string> CompleteAsync(string systemPrompt, string userPrompt, int? maxTokens = null, CancellationToken cancellationToken = default)
    {
        if (_client is null)
            throw new InvalidOperationException("Set ANTHROPIC_API_KEY, then restart Zensavex.");

        var parameters = new MessageParameters
        {
            Model = "claude-sonnet-4-6",
            MaxTokens = maxTokens ?? 256,
            System = new List<SystemMessage> { new(systemPrompt) },
            Messages = new List<Message> { new(RoleType.User, userPrompt) },
            Stream = false,
        };

        var response = await _client.Messages.GetClaudeMessageAsync(parameters, cancellationToken);
        return response.Message.ToString() ?? string.Empty;
    }
}
