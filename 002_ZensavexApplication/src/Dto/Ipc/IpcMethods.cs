namespace Zensavex.Application.Dto.Ipc;

/// <summary>Method names shared by the CLI client and the running app's IPC client.</summary>
public static class IpcMethods
{
    /// <summary>
    /// Ping takes no target and checks that the running instance answers.
    /// </summary>
    public const string Ping = "ping";

    /// <summary>
    /// Names are dotted as area.action; the CLI and the app must use identical strings or a call
    /// fails as unknown_method.
    /// </summary>
    public const string WorktreeNew = "worktree.new";
    public const string WorktreeRm = "worktree.rm";
    public const string PrCheckout = "pr.checkout";
    public const string AgentEvent = "agent.event";
    public const string StatuslineUpdate = "statusline.update";
    public const string TerminalOpen = "terminal.open";
    public const string WorktreeFocus = "worktree.focus";
    public const string InboxFocus = "inbox.focus";
    public const string AppActivate = "app.activate";
    /// <summary>
    /// The credentials.get verb is answered through ICliCredentialRelay, so a one-shot CLI
    /// invocation never mounts the real store.
    /// </summary>
    public const string CredentialsGet = "credentials.get";

    /// <summary>The automation run plane (<see href="design.md">design.md → Run plane</see>): runs, steps, events, questions, instructions.</summary>
    public const string RunVerb = "run.verb";

    /// <summary>
    /// RunStatus is a method name here, not the RunStatus enum in the Runs namespace.
    /// </summary>
    public const string RunStatus = "run.status";

    /// <summary>The automation read surface: one event, one run, the run list — with ids, labels, and cursors.</summary>
    public const string AutomationEvent = "automation.event";

    /// <summary>
    /// Singular reads one run; plural reads the run list with cursors.
    /// </summary>
    public const string AutomationRun = "automation.run";
    public const string AutomationRuns = "automation.runs";
}
