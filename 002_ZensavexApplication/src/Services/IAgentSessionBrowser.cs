namespace Zensavex.Application.Services;

/// <summary>
/// Enumerates AI agent sessions across all installed harnesses, in a
/// harness-agnostic shape. Implementations don't read transcript content;
/// only the per-session ref (harness, id, last-activity timestamp) crosses
/// the application boundary. The operator opens a session by constructing
/// the harness's own resume command (<c>claude --resume &lt;id&gt;</c>,
/// <c>agent --resume &lt;id&gt;</c>) directly in the terminal — this
/// service doesn't materialize a resume command.
/// </summary>
public interface IAgentSessionBrowser
{
    /// <summary>
    /// Returns the non-empty sessions across all installed harnesses for the
    /// given repository path, sorted by last-activity descending.
    /// </summary>
    Task<IReadOnlyList<AgentSessionRef>> ListSessionsForRepoAsync(string repoPath, CancellationToken ct = default);

    /// <summary>
    /// Searches sessions across all installed harnesses for text matching the
    /// query and returns open-ready session refs sorted newest-first. Matches
    /// session ids on every harness and first-user-message text where the
    /// harness stores transcripts.
    /// </summary>
    Task<IReadOnlyList<AgentSessionRef>> SearchSessionsAsync(
        string query,
        int maxResults,
        CancellationToken ct = default);

    /// <summary>
    /// Returns the sessions associated with (branch, issue) for the marker
    /// popover, sorted by last-activity descending.
    /// </summary>
    Task<IReadOnlyList<AgentSessionRef>> SessionsForMarkerAsync(string repoPath, string branch, int issue, CancellationToken ct = default);

    /// <summary>
    /// Looks up an issue's title for the marker popover. First consults the
    /// per-repo cache (which is populated whenever an in-app issue-status
    /// fetch succeeds), then falls back to a synchronous <c>gh issue view</c>.
    /// </summary>
    Task<string?> LookupIssueTitleAsync(string repoPath, int issue, CancellationToken ct = default);

    /// <summary>
    /// Returns the agent harnesses whose binaries are present on this
    /// machine, in <see cref="AgentKind"/> display order. Detection uses
    /// <c>where.exe</c> on Windows and <c>which</c> elsewhere.
    /// </summary>
    Task<IReadOnlyList<AgentTitleGeneratorInfo>> EnumerateInstalledAgentsAsync(CancellationToken ct = default);

    /// <summary>
    /// Runs the harness's <c>--version</c> probe and returns the version
    /// token. Used to populate the version label in the Settings tab when
    /// the operator picks a model — the version is intrinsic to the
    /// install, not chosen per-machine.
    /// </summary>
    Task<string?> ProbeAgentVersionAsync(
        string harnessKind, CancellationToken ct = default);

    /// <summary>
    /// Builds a unified daily-session histogram from the on-disk session
    /// stores, bucketing each session's last-activity into its local-date
    /// cell. Caller-supplied <paramref name="fromLocal"/> and
    /// <paramref name="toLocal"/> are inclusive endpoints. Missing days are
    /// emitted as zero-count records so the output is dense across the
    /// range.
    /// </summary>
    Task<IReadOnlyList<AgentSessionDaily>> GetSessionDailySeriesAsync(
        DateOnly fromLocal, DateOnly toLocal, CancellationToken ct = default);
}
