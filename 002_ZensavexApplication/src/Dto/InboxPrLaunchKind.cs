namespace Zensavex.Application.Dto;

/// <summary>
/// Which of the inbox launchers opened a worktree.
/// </summary>
public enum InboxPrLaunchKind
{
    /// <summary>Consume a review request.</summary>
    ReviewRequested,

    /// <summary>Resolve the newest unread comment reply.</summary>
    Activity,

    /// <summary>Repair a red CI run.</summary>
    CiFailure,

    /// <summary>Answer a human comment (not worked on yet).</summary>
    Reply,

    /// <summary>Remediate a red CI run on a merged PR.</summary>
    PostMergeCiFailure,
}
