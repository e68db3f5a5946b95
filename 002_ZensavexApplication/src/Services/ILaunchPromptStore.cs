using Zensavex.Domain.Enums;

namespace Zensavex.Application.Services;

// Materializes the composed launch prompt as host-only files so the
// agent_session handoff carries PATHS rather than the prompt — the
// wire/process bodies are 64 KB-bounded (configmcp codex-exec truncation,
// stdio as one command line) and third-party content has no place on them.
// Two files per write, the user's phrasing and the inlined system text,
// because AGENTS.md/CLAUDE.md carry the other half at the harness level.
public interface ILaunchPromptStore
{
    // One write per launch, materialized when EVERY variant fit the size cap
    // (Phrased in the map is the captured-dialog seed and persists standalone
    // as a user-phrasing file); null when any variant does not fit — one
    // effective prompt per launch, never partially transmitted — or disk
    // access fails (the caller downgrades to worktree-setup-only).
    LaunchPromptFiles? TryWrite(IReadOnlyDictionary<string, string> contentsByVariant);

    // Deletes the launch's directory once the background launch worker has
    // read its files — the full prompt stays on disk only for the launch's
    // lifetime. False when the id is invalid or the directory is gone.
    bool TryRelease(string launchId);
}
