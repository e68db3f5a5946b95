namespace Zensavex.Application.Dto.Ipc;

/// <summary>
/// Canonical string method names for the CLI↔GUI IPC protocol. Source of truth for both
/// the GUI's <c>IpcDispatcher</c> and the CLI's <c>GuiClient</c>.
/// </summary>
public static class IpcMethods
{
    /// <summary>
    /// Each value is the wire name both the CLI and the GUI match on, so renaming a constant is
    /// safe but changing its string breaks an older CLI talking to a newer GUI.
    /// </summary>
    public const string Ping = "ping";
    /// <summary>
    /// Dotted names group methods by area, so a new verb should follow the same "area.action"
    /// lowercase shape.
    /// </summary>
    public const string WorktreeNew = "worktree.new";
    public const string WorktreeRm = "worktree.rm";
    public const string PrCheckout = "pr.checkout";
    /// <summary>
    /// Agent lifecycle events arrive under this name; the host stores them and then fans them out
    /// in-process.
    /// </summary>
    public const string AgentEvent = "agent.event";
    public const string StatuslineUpdate = "statusline.update";
    public const string TerminalOpen = "terminal.open";
    public const string WorktreeFocus = "worktree.focus";
    public const string InboxFocus = "inbox.focus";
    public const string AppActivate = "app.activate";
    /// <summary>
    /// Credential reads travel over this same IPC channel, so the GUI's handler decides what may be
    /// returned.
    /// </summary>
    public const string CredentialsGet = "credentials.get";

    /// <summary>
    /// Resolves a registered project verb to its concrete command + working directory
    /// so a caller (e.g. an MCP server) can run it through Zensavex's own terminal layer
    /// instead of spawning it detached. See <c>docs/project-runbook.md</c>.
    /// </summary>
    public const string RunVerb = "run.verb";

    /// <summary>
    /// Reports whether a tab opened by a previous <c>run.verb</c> call is still running, and
    /// its exit code once it has finished. Lets detached harness code avoid launching the same
    /// verb twice.
    /// </summary>
    public const string RunStatus = "run.status";

    /// <summary>
    /// The three automation names share the "automation." prefix; keep any new automation verb
    /// under it so dispatch grouping stays consistent.
    /// </summary>
    public const string AutomationEvent = "automation.event";
    public const string AutomationRun = "automation.run";
    public const string AutomationRuns = "automation.runs";
}
