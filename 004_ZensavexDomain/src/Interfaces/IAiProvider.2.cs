using Zensavex.Domain.Entities;

namespace Zensavex.Domain.Interfaces;

/// <summary>
/// The seam (ADR-0063) where any AI work starts. Four concerns sit behind this single interface - the request router
/// (<see cref="CompleteAsync"/> here; a new capability is an enum member, never a new method), the MCP data
/// server, code intelligence, and the agent runner - and AOQ-RFC-001's prototype 1a proved the seam shape by
/// wiring the first caller through it, now below.
///
/// Implementers: <c>OpenAiCompatibleProvider</c> (OpenAI, Ollama, LM Studio, and any other OpenAI-format endpoint).
/// A second protocol, if one ever earns its existence, gets its own implementation behind this same interface.
/// </summary>
public interface IAiProvider
{
    /// <summary>True when this provider entity is a usable target - base URL present and a model chosen for the
    /// capabilities to run. A not-configured provider cannot be the routing target (ADR-0044, ADR-0057).</summary>
    bool IsConfigured { get; }

    /// <summary>
    /// Complete a request and return the model's first text. Throws on transport and HTTP failure - a caller can never
    /// mistake an error for empty output. The router's per-request timeout is already applied on
    /// <paramref name="cancellationToken"/>; implementers observe it through ordinary async cancellation.
    /// <paramref name="maxTokens"/> is the per-request response cap (<c>options.num_predict</c> on
    /// Ollama; legacy <c>max_tokens</c> elsewhere); when null the implementation omits it and the backend's own
    /// default applies.
    /// </summary>
    Task<string> CompleteAsync(
        string systemPrompt,
        string userPrompt,
        int? maxTokens = null,
        CancellationToken cancellationToken = default);
}
