namespace Zensavex.Application.Dto.Ipc;

/// <summary>
/// Parameters for the <c>app.credentials.get</c> IPC command. The shell (Electron main
/// process) resolves a credential placeholder's <paramref name="Key"/> — an
/// integration-instance id — against the stored secret for that instance.
/// </summary>
/// <param name="Key">The integration instance id whose secret to resolve, sent verbatim
/// by the renderer's credential broker.</param>
public sealed record IpcCredentialsGetParams(string Key);
