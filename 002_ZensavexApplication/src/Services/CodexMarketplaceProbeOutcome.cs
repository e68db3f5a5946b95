namespace Zensavex.Application.Services;

/// <summary>
/// The verdict of reading an environment's own marketplace view through the Codex CLI.
/// </summary>
public enum CodexMarketplaceProbeOutcome
{
    /// <summary>The Codex CLI read the environment's view.</summary>
    Read,

    /// <summary>
    /// The read could not produce the handled one-entry Zensavex view — the subcommand failed, it
    /// returned something else, or validating what it returned failed. Never a claim about what
    /// the environment actually holds.
    /// </summary>
    Failed
}
