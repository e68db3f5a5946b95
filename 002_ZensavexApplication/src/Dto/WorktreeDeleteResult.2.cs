namespace Zensavex.Application.Dto;

/// <summary>
/// Outcome alone decides FolderRemoved; Detail is optional text and defaults to null.
/// </summary>
public sealed record WorktreeDeleteResult(
	WorktreeDeleteOutcome Outcome,
	string? Detail = null)
{
	public WorktreeDeleteOutcome Outcome { get; init; } = Outcome;

	public string? Detail { get; init; } = Detail;

	/// <summary>
	/// <c>true</c> unless the outcome is <see cref="WorktreeDeleteOutcome.FolderRemains"/>.
	/// </summary>
	public bool FolderRemoved => Outcome != WorktreeDeleteOutcome.FolderRemains;
}
