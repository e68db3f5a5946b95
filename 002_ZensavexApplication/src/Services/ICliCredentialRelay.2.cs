namespace Zensavex.Application.Services;

/// <summary>
/// Serves an allowlisted saved git credential to a zensavex process a detached child spawned
/// (see the CLI <c>cred</c> verb and git's keyed <c>credential.helper</c>): <paramref name="key"/>
/// is a stamped credential's external id, and the free, non-prompting read runs at Zensavex's (trusted,
/// GUI) layer — under the identity that created the secret — not at the agent/MCP layer that might
/// have set the env. Distinct from the CLI↔GUI IPC channel, which is reserved for agent lifecycle
/// bridging (<see cref="Dto.Ipc.IpcMethods"/>).
/// </summary>
public interface ICliCredentialRelay
{
    /// <summary>
    /// Returns the credential stored under <paramref name="key"/>, or null when it isn't a
    /// stamped key or the store read fails — the caller treats that as "no secret".
    /// </summary>
    Task<string?> ReadAsync(string key, CancellationToken cancellationToken = default);
}
