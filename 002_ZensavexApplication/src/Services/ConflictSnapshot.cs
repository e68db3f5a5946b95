using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services;

/// <summary>
/// Atomic snapshot of merge state + per-file conflict details for a worktree, fetched in parallel by
/// the Tauri merge:state-updated handler so the UI re-renders state-transition and per-file badges
/// together (see sessions/claude/2026-07-16-mergefilesrefreshfix.md).
/// </summary>
public record ConflictSnapshot(
    MergeState State,
    IReadOnlyList<ConflictedFile> Files);
