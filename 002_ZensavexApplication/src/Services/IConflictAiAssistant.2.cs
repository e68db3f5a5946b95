namespace Zensavex.Application.Services;

/// <summary>
/// Produces an AI-suggested resolution for a single merge conflict. The GUI
/// surfaces the result for per-file copy-to-target — no hunk-level interleaving.
/// Resolution moved to the GUI; the actual harness backend wires up post-release.
/// </summary>
public interface IConflictAiAssistant
{
    /// <summary>
    /// Check this before calling SuggestResolutionAsync; when it is false there is no backend to
    /// answer.
    /// </summary>
    bool IsConfigured { get; }
    /// <summary>
    /// The three contents are the conflict's base, ours and theirs stages, and the result is a
    /// whole-file suggestion.
    /// </summary>
    Task<string> SuggestResolutionAsync(string filePath, string baseContent, string oursContent, string theirsContent, CancellationToken cancellationToken = default);
}
