namespace Zensavex.Application.Services;

/// <summary>
/// Held Claude Code usage snapshots, keyed by the connecting terminal tab. Each
/// tab reports its own, independent session (its own terminal pid), and each tab
/// renders only its own in its own status bar.
/// </summary>
/// <remarks>
/// Ported with a tmux build-out on top: the original keyed on cwd alone (one entry
/// per checkout); this splits per session pid so several agents in one checkout each
/// report their own context window. <see cref="GetSessions"/> is strict — it returns
/// only the requested tabs' sessions, since rendering reports under tabs that aren't
/// open here surfaced as phantom "N agents" on unrelated worktree rows.
/// </remarks>
public interface IAgentUsageStore
{
    /// <summary>
    /// Held usage for the checkout at <paramref name="cwd"/>, in-memory only: no sessions
    /// or sessions with a null tab when <paramref name="tabIds"/> is null (the
    /// worktree-row shape), otherwise only sessions whose controlling terminal is one of
    /// <paramref name="tabIds"/> (the per-tab medallions) — never another tab's reports,
    /// because each agent sits in its own terminal device.
    /// </summary>
    IReadOnlyList<AgentSessionUsage> GetSessions(string cwd, IReadOnlyCollection<string>? tabIds = null);

    /// <summary>
    /// Drops all held sessions for the checkout at <paramref name="cwd"/> — a
    /// worktree was removed.
    /// </summary>
    void Forget(string cwd);

    /// <summary>
    /// Drops held sessions owned by the terminal tab <paramref name="tabId"/> (the stable
    /// keyboard-assigned tab key) — each tab renders only its own, so a closed tab's
    /// sessions are dead weight.
    /// </summary>
    void ForgetTab(string tabId);

    /// <summary>
    /// Raised when a checkout's held usage list changes (added, updated, or
    /// sessions pruned). The argument is the checkout cwd.
    /// </summary>
    event EventHandler<AgentUsageChange>? Changed;
}
