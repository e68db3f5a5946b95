using Zensavex.Domain.ValueObjects;
using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services.FolderSessions;

/// <summary>
/// What a folder session's baseline is: the loose snapshot as it stands - its commit, when that commit
/// was made, and how much it tracks - without the repositories' own changes.
/// </summary>
internal sealed record FolderSnapshotBaseline(
	Sha Commit,
	System.DateTimeOffset CommittedAt,
	int FileCount,
	int LinkCount,
	long TotalBytes);
