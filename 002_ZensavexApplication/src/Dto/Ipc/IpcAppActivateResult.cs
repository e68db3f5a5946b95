namespace Zensavex.Application.Dto.Ipc;

/// <summary>
/// Response payload from the <c>app.activate</c> IPC command. The renderer reports whether
/// it could actually bring the window forward — a renderer may be asleep or otherwise
/// unable to focus itself, and the canonical list-item action layer surfaces this to the
/// shell so it can fall back to its own focus call rather than silently doing nothing.
/// </summary>
/// <param name="Activated">True when the renderer brought the window to the foreground
/// (i.e. <c>window.focus()</c> succeeded); false when the renderer could not.</param>
public sealed record IpcAppActivateResult(bool Activated);
