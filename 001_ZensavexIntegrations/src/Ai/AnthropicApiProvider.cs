using System.Collections.Generic;
using Anthropic.SDK;
using Anthropic.SDK.Messaging;
using Zensavex.Domain.Interfaces;

namespace Zensavex.Integrations.Ai;

/// <summary>
/// BYO-API <see cref="IAiProvider"/> backed by the Anthropic SDK. Without a key no
/// client is built and <see cref="IsConfigured"/> is false.
/// </summary>
public class AnthropicApiProvider : IAiProvider {
  private readonly AnthropicClient? _client;

  /// <param name="apiKey">Explicit key; falls back to the <c>ANTHROPIC_API_KEY</c> environment variable.</param>
  public AnthropicApiProvider(string? apiKey) {
    // Only a null key falls back to the environment; an empty or blank explicit key does not, and
    // leaves the provider unconfigured.
    var effectiveKey = apiKey ?? Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY");
    if (!string.IsNullOrWhiteSpace(effectiveKey)) {
      _client = new AnthropicClient(effectiveKey);
    }
  }

  /// <inheritdoc/>
  public bool IsConfigured => _client is not null;

  /// <inheritdoc/>
  public async Task<string> CompleteAsync(
    string systemPrompt,
    string userPrompt,
    int? maxTokens = null,
    CancellationToken cancellationToken = default
  ) {
    if (_client is null) {
      throw new InvalidOperationException("Set ANTHROPIC_API_KEY, then restart Zensavex.");
    }

    var parameters = new MessageParameters {
      Model = "claude-sonnet-4-6",
      MaxTokens = maxTokens ?? 256,
      System = new List<SystemMessage>(1) { new SystemMessage(systemPrompt) },
      Messages = new List<Message>(1) { new Message(RoleType.User, userPrompt) },
      Stream = false,
    };

    var response = await _client.Messages.GetClaudeMessageAsync(parameters, cancellationToken);
    // Yields an empty string when the message text is null.
    return response.Message.ToString() ?? string.Empty;
  }
}
