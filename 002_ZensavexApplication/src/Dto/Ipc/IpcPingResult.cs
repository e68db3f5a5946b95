namespace Zensavex.Application.Dto.Ipc;

/// <summary>
/// Result payload for an <c>ipc.ping</c> RPC. Carries the server's semantic
/// protocol version (which may differ from the numeric <c>protocolVersion</c>
/// in the transport envelope) plus the metadata a client needs to drive
/// server-instance tracking, authentication, and tier-2 capability
/// negotiation.
/// </summary>
/// <param name="Version">The Zensavex application version as a human-readable
/// <c>MAJOR.MINOR</c> string.</param>
/// <param name="ServerInstanceId">A stable per-process GUID minted at the
/// start of each app session. <see langword="null"/> means the server
/// hasn't been updated to this build — the client's
/// <c>IServerInstanceTracker</c> treats that as "changed" so every client
/// version byte gets shipped, which is the correct behaviour while servers
/// still exist on the old wire.</param>
/// <param name="Displaceable">Whether the server considers itself safe for a
/// newer client to take over the pipe. <see langword="null"/> from an old
/// server that doesn't emit the field — the
/// <c>ElectionCoordinator</c> treats an unknown <see langword="null"/> as
/// "displaceable" by default, matching the pre-slice-5 behaviour of the
/// IPC version handshake.</param>
public sealed record IpcPingResult(
    String Version,
    String? ServerInstanceId = null,
    Boolean? Displaceable = null);
