namespace Zensavex.Application.Services;

/// <summary>
/// An optional AI assistant for one conflict, through the agent's own account. Zensavex never
/// stores an account of its own: when no agent is available the detail surface hides this action. This is reviewed
/// assistance, never an auto-resolver, and the suggestion is inserted into the manual editor where it may be reviewed,
/// edited, or discarded.
/// </summary>
public interface IConflictAiAssistant
{
	/// <summary>Whether an agent is available to ask.</summary>
	bool IsConfigured { get; }

	/// <summary>
	/// Suggests a resolved file from its ours, theirs and common-ancestor contents. Returns the suggestion, or null when
	/// the agent declined, timed out, or returned something unusable; the caller never applies a null one.
	/// </summary>
	Task<string?> SuggestResolutionAsync(
		string filePath,
		string? baseContent,
		string? oursContent,
		string? theirsContent,
		CancellationToken cancellationToken = default);
}
