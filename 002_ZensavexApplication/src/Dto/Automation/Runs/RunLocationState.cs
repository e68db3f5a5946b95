namespace Zensavex.Application.Dto.Automation.Runs;

/// <summary>
/// Where a run instance physically lives, independent of its workflow lifecycle.
/// Moving between Active/, Archived/ and deletion is two journal generations:
/// first a move-in-flight record, then the persisted location — so a crash between
/// the filesystem move and the record landing is recoverable rather than ambiguous.
/// </summary>
public enum RunLocationState
{
	/// <summary>
	/// The default value, meaning no location has been recorded; a run in this state is neither
	/// reserved nor on disk under Active/ or Archived/.
	/// </summary>
	None,

	/// <summary>Reserved but not yet launched.</summary>
	Reserved,

	/// <summary>In Active/ — created by launch or the automation add verb.</summary>
	Active,

	/// <summary>In Archived/ — terminal outcome plus full journal/history retained.</summary>
	Archived,

	/// <summary>
	/// On disk but not decodable by this build (newer supported run schema).
	/// Visible with a readonly summary and the schema version; never overwritten
	/// and never deleted implicitly.
	/// </summary>
	Unreadable
}
