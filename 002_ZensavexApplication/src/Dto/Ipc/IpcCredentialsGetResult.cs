namespace Zensavex.Application.Dto.Ipc;

/// <summary>
/// Result of the <c>app.credentials.get</c> IPC command: whether the instance has a stored
/// credential and, when it does, its secret (the raw token, PAT, etc. the shim substitutes
/// verbatim).
/// </summary>
/// <param name="Found">Whether the instance has a stored credential.</param>
/// <param name="Secret">The stored secret, or null when Found is false.</param>
public sealed record IpcCredentialsGetResult(bool Found, string? Secret);
