namespace Zensavex.Domain.Dto;

/// <summary>
/// One changed path from a two-commit diff.
/// </summary>
/// <param name="Status">
/// The raw status letter (M, A, D, R, C, T, U).
/// </param>
/// <param name="Path">
/// The path after the change, or, for a deletion (<c>D</c>), the deleted
/// path.
/// </param>
/// <param name="OriginalPath">
/// The path before the change for a rename or copy; null for every other
/// status.
/// </param>
/// <param name="Similarity">
/// The rename or copy similarity score in [0, 100], as printed by git
/// (for example, 95 for a rename that is 95% identical); null for every
/// other status.
/// </param>
/// <param name="OldMode">
/// The octal file mode of the old side.
/// </param>
/// <param name="NewMode">
/// The octal file mode of the new side.
/// </param>
/// <param name="OldObjectId">
/// The full object id of the old side, or all-zero when the file does not
/// exist there.
/// </param>
/// <param name="NewObjectId">
/// The full object id of the new side, or all-zero when the file does not
/// exist there.
/// </param>
public sealed record ChangedPath(
	char Status,
	string Path,
	string OriginalPath,
	int? Similarity,
	string OldMode,
	string NewMode,
	string OldObjectId,
	string NewObjectId);
