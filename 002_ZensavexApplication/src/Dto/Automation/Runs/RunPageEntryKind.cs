namespace Zensavex.Application.Dto.Automation.Runs;

/// <summary>Kind of a compact page entry on the run surface.</summary>
public enum RunPageEntryKind
{
	/// <summary>
	/// Values are pinned explicitly so a persisted or transmitted kind keeps its meaning if members
	/// are reordered.
	/// </summary>
	Step = 0,
	CycleStart = 1,
	CycleLabel = 2,
	CycleOutcome = 3
}
