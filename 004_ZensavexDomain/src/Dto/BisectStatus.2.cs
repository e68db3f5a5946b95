namespace Zensavex.Domain.Dto;

/// <summary>
/// The current state of a bisect session in a repository.
/// </summary>
/// <param name="InProgress">
/// <c>true</c> when the repo has a bisect in flight.
/// </param>
/// <param name="CurrentSha">
/// The commit currently under test.
/// </param>
/// <param name="CurrentSubject">
/// The first-line subject of the commit under test.
/// </param>
/// <param name="RevisionsLeft">
/// Approximate number of steps remaining; null when unknown.
/// </param>
/// <param name="FirstBadSha">
/// The SHA of the first "bad" commit once the bisect has found it.
/// </param>
public record BisectStatus(
	bool InProgress,
	string CurrentSha,
	string CurrentSubject,
	int? RevisionsLeft,
	string FirstBadSha);
