namespace Zensavex.Application.Dto.Ipc;

/// <summary>Parameters of the run-status RPC
/// (<c>"ipc.run-status"</c>) — the transport/auth fields only.</summary>
/// <param name="RunId">The run id.</param>
/// <param name="Exec">The supervisor executable the host resolves.</param>
/// <param name="Token">The opaque agreement token.</param>
/// <param name="Cwd">The worktree/repo path used for the identity check.</param>
/// <param name="SessionId">The session id a process is correlated to.</param>
public sealed record IpcRunStatusParams(
    string RunId,
    string Exec,
    string Token,
    string Cwd,
    string? SessionId = null);
