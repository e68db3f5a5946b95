using System.Text.Json;

namespace Zensavex.Application.Services.SkillCatalog;

/// <summary>Runs Claude's and Codex's installed-list and install commands, so nothing above process
/// start depends on which files either one keeps or in what format.</summary>
/// <remarks>
/// <para>
/// <see cref="IAgentCatalogCli"/>. The interface seam exists for tests alone.
/// </para>
/// </remarks>
public interface IAgentCatalogCli
{
    /// <summary>Whether the binary was found at start. The caller decides what that is worth
    /// telling the user then.</summary>
    bool ClaudeAvailable { get; }
    /// <summary>
    /// Found at start the same way as ClaudeAvailable, and left to the caller to act on.
    /// </summary>
    bool CodexAvailable { get; }

    /// <summary>Lists what one Claude configuration directory has installed, as raw text as each
    /// command emitted it. A step returns null when it exited non-zero, timed out, or could not
    /// start.</summary>
    /// <remarks>
    /// <para>
    /// <see cref="global::System.Text.RegularExpressions.RegexOptions.NonBacktracking"/>: the output
    /// it checks is arbitrary and only ever a regex subject.
    /// </para>
    /// </remarks>
    Task<ClaudeCatalogLists> ListClaudeAsync(
        string configDir,
        string cwd,
        CancellationToken cancellationToken = default);

    /// <summary>Reads the marketplaces one configuration directory has registered, from the
    /// <c>known_marketplaces.json</c> Claude keeps directly under it. A file Claude never wrote
    /// becomes a marketplace that reads successfully but names nothing, so its absence is empty, not
    /// oddly populated.</summary>
    IReadOnlyList<ClaudeMarketplaceInfo> ReadClaudeMarketplaces(string configDir);

    /// <summary>The installed Codex skills (user scope) and plugins. Records that failed to parse are
    /// dropped; the skills are a dropdown convenience, not a source binding.</summary>
    Task<CatalogCliList<CodexCatalogPlugin>> ListCodexAsync(
        CancellationToken cancellationToken = default);

    /// <summary>Claude's own version number, or null when the binary cannot say.</summary>
    /// <remarks>
    /// <para>
    /// <c>claude --version</c> answers with the version followed by the build flavor, so the number
    /// is all of the leading token; a banner with no dotted number in it is unanswered, and so is a
    /// run cut short.
    /// </para>
    /// <para>
    /// <see cref="global::System.Text.RegularExpressions.RegexOptions.NonBacktracking"/>: the
    /// banner is arbitrary output and only ever a regex subject.
    /// </para>
    /// </remarks>
    Task<CliVersion?> GetClaudeVersionAsync(
        CancellationToken cancellationToken = default);

    /// <summary>Runs one CLI step — the caller builds it, from <see cref="ClaudePluginCli"/> or
    /// <see cref="CodexPluginCli"/>, so nothing here knows either CLI's verbs or file formats.</summary>
    /// <remarks>
    /// <para>
    /// A step is reported as raw text, never as a success or failure: whether a CLI's quiet exit is
    /// an import or an error, and whether a step can come back different the next time, are both
    /// judgements <see cref="CatalogInstallService"/> already makes from raw text. Reading it again
    /// here would only ask it to agree with itself.
    /// </para>
    /// </remarks>
    Task<CatalogCliStepResult> RunStepAsync(CatalogCliStep step);
}
