namespace Zensavex.Domain.Enums;

/// <summary>
/// What a path holds for inspection's purposes — named by meaning, not by
/// probe order.
/// </summary>
public enum SnapshotRepoStateKind
{
    /// <summary>
    /// Not there. A campaign made here belongs in this folder, but a new
    /// campaign holds the initialisation for itself rather than per request.
    /// </summary>
    Absent = 0,

    /// <summary>A worktree directory whose pointer file has not been written yet.</summary>
    Empty = 1,

    /// <summary>
    /// Something else already lives here. Not a directory Zensavex could be
    /// pointed at: the campaign's staged folder is already complete, and its
    /// Initialised reading checks both pointer names, so a campaign crossing
    /// the label boundary is asking about this directory and simply will
    /// not get DotGit for it.
    /// </summary>
    NotASnapshot = 2,

    /// <summary>
    /// A folder Zensavex has already put a repository in. A campaign started here
    /// joins the existing snapshot rather than stacking a second one (ADR 0022).
    /// </summary>
    Initialised = 3,

    /// <summary>
    /// FSGIT01 and FSGIT02 written together: the first real change has already
    /// been recorded here. Captured inspection reports Initialised while the
    /// baseline anchor exists (ADR 0022), so callers do not normally ask for
    /// this value — it is here so the anchor is nameable.
    /// </summary>
    Baselined = 4
}
