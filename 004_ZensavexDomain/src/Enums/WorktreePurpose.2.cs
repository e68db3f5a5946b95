namespace Zensavex.Domain.Enums;

/// <summary>
/// Why a linked working tree exists. Determines the location family used for its on-disk path.
/// </summary>
public enum WorktreePurpose
{
    /// <summary>
    /// Feature is zero, so a worktree created without a purpose gets the feature location family.
    /// </summary>
    Feature = 0,

    /// <summary>A review workspace for a PR/MR the user does not own (ADR-0086). The location segment stays &quot;review&quot;.</summary>
    Review = 1,

    /// <summary>
    /// Slot 6 is left unused; Main keeps 7 because stored rows already hold that value.
    /// </summary>
    Hotfix = 2,
    Experiment = 3,

    /// <summary>Created by an automation trigger rather than by the user. STRATEGY.md § 6a.</summary>
    Auto = 4,

    /// <summary>A worker's own checkout, branched from <c>agent/&lt;repo-name&gt;</c> (REQUIREMENTS.md §3.9). Their location family is <c>agents</c>, so this purpose is not confused with the <c>workspaces/agents</c> default root.</summary>
    Agent = 5,

    /// <summary>The anchor worktree for a repository (ADR-0143) — the checkout Zensavex owns at the repository's canonical path. The enum has carried this slot (7) since it was invented at a cloned repository's home purpose; the durable checkout design now lets the same value mean every repository's anchor. Rows are migrated from the clone relationship — the test that used to confuse this value with that relationship is gone.</summary>
    Main = 7,
}
