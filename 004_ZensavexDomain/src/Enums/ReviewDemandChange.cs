namespace Zensavex.Domain.Enums;

// What one sweep did to the "you should look at this" set:
//   None                   — nothing crossed a boundary worth retelling
//   Satisfied              — you already have a not-yet-seen change input
//                            (someone asked for your opinion): the nudge is
//                            over, quietly
//   Needed                 — the folder's worktrees pass the repo's gates
//                            and nobody has asked: the nudge appears,
//                            carrying the "merge would be clean" verdict
//   NeededFromAutoArchive  — the cleanest of those cases: a worktree with
//                            nothing left deleted its own working copy, so
//                            what needs the look is the folder's primary
//                            worktree and yours alone (the peer may still
//                            have uncommitted edits in flight)
public enum ReviewDemandChange
{
    /// <summary>
    /// None is the default value, matching "nothing crossed a boundary".
    /// </summary>
    None,
    Satisfied,
    Needed,
    NeededFromAutoArchive
}
