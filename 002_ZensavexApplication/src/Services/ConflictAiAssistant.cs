/*
 * Asks the injected AI provider for a merged version of a conflicted file. It first checks that
 * the provider is configured and that the combined input size is within MaxFileSize. It then
 * builds one user message holding the base, ours and theirs texts in fenced blocks, and returns
 * the provider's completion text as the suggested resolution.
 */
using Zensavex.Domain.Interfaces;

namespace Zensavex.Application.Services;

/// <summary>
/// AI help for conflicted files via the shared <see cref="IAiProvider"/>.
/// </summary>
public sealed class ConflictAiAssistant : IConflictAiAssistant
{
    private const string SystemPrompt =
        "You are a senior engineer resolving a 3-way Git merge conflict. " +
        "Output ONLY the resolved file contents — no explanations, no markdown fences. " +
        "Preserve indentation and the language's idioms.";

    /// <summary>Refuse to send conflicts whose inputs exceed this many characters.</summary>
    public const int MaxFileSize = 200_000;

    /// <summary>Cap output to keep latency reasonable.</summary>
    public const int MaxTokens = 4096;

    private readonly IAiProvider _ai;

    public ConflictAiAssistant(IAiProvider ai)
    {
        _ai = ai;
    }

    public bool IsConfigured => _ai.IsConfigured;

    /// <summary>
    /// This method is not async, so the configuration and size checks throw directly to the caller
    /// rather than through the returned task. Null inputs count as zero length and are sent as
    /// empty blocks; for example, 150,000 + 40,000 + 20,000 = 210,000 characters exceeds the limit
    /// and throws.
    /// </summary>
    public Task<string> SuggestResolutionAsync(
        string filePath,
        string baseContent,
        string oursContent,
        string theirsContent,
        CancellationToken cancellationToken = default)
    {
        if (!_ai.IsConfigured)
            throw new InvalidOperationException(
                "Set ANTHROPIC_API_KEY, then restart Zensavex.");

        var total = (baseContent?.Length ?? 0) + (oursContent?.Length ?? 0) + (theirsContent?.Length ?? 0);
        if (total > MaxFileSize)
            throw new InvalidOperationException(
                "This conflict is too large for AI resolution. Resolve the file manually.");

        var user =
            $"FILE: {filePath}\n\n" +
            $"BASE (common ancestor):\n```\n{baseContent ?? string.Empty}\n```\n\n" +
            $"OURS:\n```\n{oursContent ?? string.Empty}\n```\n\n" +
            $"THEIRS:\n```\n{theirsContent ?? string.Empty}\n```\n\n" +
            "Return the merged file.";

        return _ai.CompleteAsync(SystemPrompt, user, MaxTokens, cancellationToken);
    }
}
