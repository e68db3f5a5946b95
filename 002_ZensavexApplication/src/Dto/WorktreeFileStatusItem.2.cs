/*
 * Holds one worktree file's status: its path, an optional original path, separate index and
 * worktree status codes, and four flags.
 */
using Zensavex.Domain.Dto;

namespace Zensavex.Application.Dto;

public record WorktreeFileStatusItem(
	string Path,
	string? OriginalPath,
	FileStatusCode IndexStatus,
	FileStatusCode WorktreeStatus,
	bool IsUntracked,
	bool IsUnmerged,
	bool IsStaged,
	bool HasUnstagedChanges);
