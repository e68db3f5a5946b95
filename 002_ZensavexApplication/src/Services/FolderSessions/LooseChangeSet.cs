using System.Collections.Generic;
using Zensavex.Domain.ValueObjects;
using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services.FolderSessions;

/// <summary>
/// The changes of a folder session's loose files against the snapshot's loose baseline.
/// </summary>
/// <remarks>
/// The repositories' own history is <i>not</i> part of a loose set. <see cref="Baseline"/> is the
/// commit the changes were computed against, <see cref="FromCache"/> tells whether the set was reused,
/// and <see cref="Duration"/> is how long computing the set took.
/// </remarks>
internal sealed record LooseChangeSet(
	Sha Baseline,
	IReadOnlyList<FolderChange> Changes,
	bool RenameDetectionLimited,
	bool FromCache,
	System.DateTime ObservedAtUtc,
	System.TimeSpan Duration);
