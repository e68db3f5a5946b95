namespace Zensavex.Application.Dto.Ipc;

/// <summary>
/// Response payload from the <c>app.inbox.focus</c> IPC command. The renderer reports
/// whether the requested tab/row was focusable — it is the same contract
/// <see cref="IpcAppActivateResult"/> uses for the OS-window half of the canonical
/// list-item action, just narrowed to the Inbox-pane half that the <c>inbox.*</c>
/// navigation actions also need.
/// </summary>
/// <param name="Focused">True when the renderer landed on the requested tab; false when it
/// did not — the shell surfaces a toast in the false case.</param>
public sealed record IpcInboxFocusResult(bool Focused);
