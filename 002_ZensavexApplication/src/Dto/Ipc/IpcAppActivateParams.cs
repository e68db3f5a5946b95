namespace Zensavex.Application.Dto.Ipc;

/// <summary>Parameters of <c>app.activate</c>: none; the request itself asks the running app to come forward.</summary>
public sealed record IpcAppActivateParams();
