namespace Zensavex.Domain.Interfaces;

/// <summary>
/// Turns one prompt into one completion. The narrow seam the rest of Zensavex
/// talks to for AI — no caller ever composes an HTTP request, picks a model,
/// or learns which provider is on the other end.
///
/// What it is deliberately NOT shaped to be is a general chat client. One
/// system prompt, one user prompt, one answer, stateless: the guide and the
/// code review both know exactly what they want to ask and have no
/// conversation to have, so a messages-history parameter here would be an
/// invitation to build a chat feature the product never set out to ship.
/// </summary>
public interface IAiProvider
{
    /// <summary>
    /// Whether a request could be sent right now — a key stored and, where
    /// the provider needs one, an endpoint pointed at. A caller that already
    /// knows this asks here and skips the call outright; a caller that does
    /// not still gets <c>AiProviderNotConfigured</c> back, so the decision
    /// has exactly one home.
    /// </summary>
    bool IsConfigured { get; }

    /// <summary>
    /// Send <paramref name="userPrompt"/> with <paramref name="systemPrompt"/>
    /// set under it and return the model's answer as one string.
    ///
    /// <paramref name="maxTokens"/> overrides the per-call ceiling for this
    /// one request and <c>null</c> keeps the provider's default. It exists
    /// because the guide's remedy can legitimately be the longest text Zensavex
    /// ever asks a model for — a catch-up grep that dumps twelve thousand
    /// lines of history is a real answer — and truncating it at the default
    /// would come back as a remedy that silently means the opposite of what
    /// it says.
    /// </summary>
    Task<string> CompleteAsync(
        string systemPrompt,
        string userPrompt,
        int? maxTokens = null,
        CancellationToken cancellationToken = default);
}
