namespace Zensavex.Application.Dto.Ipc;

/// <summary>
/// Request parameters for the <c>app.inbox.focus</c> IPC command. The shell (Electron main)
/// resolves a navigation DTO from the open vault and asks the renderer to swap to the Inbox
/// pane and select it; the renderer replies with a <see cref="IpcInboxFocusResult"/>
/// indicating whether the focus succeeded (the shell reads it and surfaces a toast on
/// failure).
/// </summary>
/// <param name="Tab"><c>tasks</c>, <c>meetings</c> or <c>asks</c> — the Inbox sub-tab to
/// land on before focusing the row. Held as a string so the IPC surface does not take a
/// dependency on the Application context's enum.</param>
/// <param name="EntityId">Optional row id to focus within the target tab. Null leaves the
/// active row unchanged (the user lands on the tab's default empty state).</param>
public sealed record IpcInboxFocusParams(string Tab, Guid? EntityId = null);
