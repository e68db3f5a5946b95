using System.Runtime.InteropServices;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Validation;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Domain.FolderSessions;

/// <summary>
/// Decides what should happen when the two columns of a sync differ — pure, so every rule is
/// testable without a filesystem:
///
/// <code>
/// findings.the-rule-is-the-session - "it only needs to bring back what the session changed"
///
///   baseline changed, session changed (different)   →  Conflict  (session changed vs baseline)
///   source changed to match the session             →  AlreadyApplied
///   source unchanged                                →  Safe
/// </code>
///
/// "Unchanged" is by <i>content</i>, never by modification time: a session treats bytes as
/// stable, and a file Zensavex never wrote may not even carry the right timestamps. The same
/// reasoning keeps <see cref="LooseObjectFingerprint.Identity"/> out of conflict decisions — a
/// path is not a stable file ID.
/// </summary>
public static class LooseConflictRules
{
    /// <summary>The owner-execute bit: what makes a file run on every platform Zensavex supports.</summary>
    private const int OwnerExecuteBit = 0x40;

    /// <summary>
    /// What the source was <i>last known to</i> contain, which is not always the baseline:
    /// after an apply the baseline is deliberately left alone — the Git side is the user's
    /// work and may be in the middle of being committed — and this answer moves to the
    /// session's copy so the next apply doesn't see a change that is already done.
    /// </summary>
    public static LooseObjectFingerprint EffectiveBaseline(
        LooseObjectFingerprint? lastAppliedResult,
        LooseObjectFingerprint? baseline) =>
        lastAppliedResult ?? baseline ?? LooseObjectFingerprint.Absent;

    /// <summary>
    /// Whether two things are the same thing <i>by content</i>. Files compare by size and
    /// SHA-256 — the strongest signal Zensavex has, and unlike a digest of a path and a timestamp
    /// it is independent of when the copy was made. Two files copied byte for byte compare
    /// equal after a sync (which is how <c>AlreadyApplied</c> is recognised), which is why
    /// this is not simply <c>==</c> on the record — that would compare <see cref="LooseObjectFingerprint.ObservedAt"/>.
    /// Executability is compared too: it is part of a file (declined only when it costs
    /// nothing), and a mode Zensavex couldn't record is no reason to condemn an identical body.
    /// Other kinds compare by what they <i>are</i>: links by their exact target, directories
    /// as directories.
    /// </summary>
    public static bool SameObject(LooseObjectFingerprint a, LooseObjectFingerprint b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);

        // Both file kinds are handled before the type check, so a File and an ExecutableFile with
        // the same bytes can still be the same object.
        if (IsFile(a.Type) && IsFile(b.Type))
        {
            // The digest is compared ignoring case, so the same hex in either case matches. A
            // missing digest on either side never matches. The execute bit counts only when both
            // sides recorded a mode; otherwise only the body and size decide.
            return a.Sha256 is { } sha
                && b.Sha256 is { } other
                && string.Equals(sha, other, StringComparison.OrdinalIgnoreCase)
                && a.Size == b.Size
                && (a.UnixMode is { } && b.UnixMode is { }
                    ? IsExecutable(a) == IsExecutable(b)
                    : true);
        }

        if (a.Type != b.Type)
        {
            return false;
        }

        // Two absent fingerprints (None) are equal, which is what lets an absent baseline match an
        // absent session. A link with no recorded target never matches anything, not even itself.
        return a.Type switch
        {
            FolderObjectType.Symlink or FolderObjectType.Junction =>
                a.LinkTarget is { } target && string.Equals(target, b.LinkTarget, StringComparison.Ordinal),
            FolderObjectType.None or FolderObjectType.Directory => true,
            _ => false,
        };
    }

    /// <summary>
    /// What changed between the original folder and the session, by the item's kind — what a
    /// row in the review list says happened, and what a check shows when policy declines it.
    /// Absent on both sides is no change at all, and says so rather than guessing. A change of
    /// the item's kind produces <see cref="FolderChangeKind.Other"/>, which no caller maps to an
    /// action.
    /// </summary>
    public static FolderChangeKind? DeriveKind(
        LooseObjectFingerprint baseline, LooseObjectFingerprint session)
    {
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentNullException.ThrowIfNull(session);

        // Equal content is checked first, so two absent sides return null here rather than Add or
        // Delete.
        if (SameObject(baseline, session))
        {
            return null;
        }

        if (baseline.IsAbsent)
        {
            return FolderChangeKind.Add;
        }

        if (session.IsAbsent)
        {
            return FolderChangeKind.Delete;
        }

        // File and ExecutableFile count as one class, so toggling the execute bit is a Modify
        // rather than Other.
        return SameClass(baseline.Type, session.Type) ? FolderChangeKind.Modify : FolderChangeKind.Other;
    }

    /// <summary>
    /// The verdict for writing a session change into the folder: the source's current state
    /// is compared against what Zensavex expects it to be — the session's copy counts as well as
    /// the last baseline — because "already applied" must be recognisable after the fact (the
    /// source changed to match the session) and "unchanged" must be recognised after an
    /// earlier change came and went.
    /// </summary>
    public static LooseConflictVerdict ForWrite(
        LooseObjectFingerprint expectedSource, LooseObjectFingerprint currentSource,
        LooseObjectFingerprint session, LinkTargetSafety? sessionLink, bool linksSupported)
    {
        ArgumentNullException.ThrowIfNull(expectedSource);
        ArgumentNullException.ThrowIfNull(currentSource);
        ArgumentNullException.ThrowIfNull(session);

        if (session.IsAbsent)
        {
            throw new ArgumentException(
                "A write needs a result; a removed path is a delete.", nameof(session));
        }

        // This is checked before any block, so a source that already holds the session's copy
        // reads as done even when that copy is a link or kind that could not be written now.
        if (SameObject(currentSource, session))
        {
            return LooseConflictVerdict.AlreadyApplied;
        }

        // The session went back to what the source was expected to hold, so there is nothing left
        // to bring back, whatever the source holds now.
        if (SameObject(session, expectedSource))
        {
            return LooseConflictVerdict.NoLongerChanged;
        }

        // Session-side refusals come before source-side ones, so when both apply, the session's
        // reason is the one reported.
        var blocked = SessionBlock(session, sessionLink, linksSupported);
        if (blocked is not null)
        {
            return blocked;
        }

        // This runs before the Safe comparison, so a source of a kind that cannot be written is
        // Blocked even if it still matches the expected state.
        var sourceBlocked = SourceBlock(currentSource, linksSupported);
        if (sourceBlocked is not null)
        {
            return sourceBlocked;
        }

        // The source is still what Zensavex last knew it to be, so writing over it loses nothing.
        if (SameObject(currentSource, expectedSource))
        {
            return LooseConflictVerdict.Safe;
        }

        // A folder now stands where something else would be written: never replaced wholesale.
        if (currentSource.Type == FolderObjectType.Directory && session.Type != FolderObjectType.Directory)
        {
            // Writing a folder over a folder is left to fall through to Conflict. Only a
            // non-folder replacing a folder is refused here.
            return LooseConflictVerdict.Blocked(LooseConflictReason.SourceIsDirectory);
        }

        // Any other divergence can be forced, and its reason names how the source moved away from
        // the expected state.
        return LooseConflictVerdict.Conflict(ChangeReason(expectedSource, currentSource), canForce: true);
    }

    /// <summary>
    /// The verdict for deleting a path that is no longer in the session: the current state is
    /// compared against the last known baseline, because the session no longer says what the
    /// item should be — only whether Zensavex put one there. Already absent is the wanted end
    /// state; a baseline that is still absent means Zensavex never owned the item.
    /// </summary>
    public static LooseConflictVerdict ForDelete(
        LooseObjectFingerprint expectedSource, LooseObjectFingerprint currentSource,
        bool linksSupported)
    {
        ArgumentNullException.ThrowIfNull(expectedSource);
        ArgumentNullException.ThrowIfNull(currentSource);

        // Checked before ownership, so a path nobody owned that is now gone still reads as done.
        if (currentSource.IsAbsent)
        {
            return LooseConflictVerdict.AlreadyApplied;
        }

        // Zensavex never owned it, so it must not touch it; either way there is nothing to do.
        if (expectedSource.IsAbsent)
        {
            return LooseConflictVerdict.NoLongerChanged;
        }

        // A source kind that cannot be written blocks a delete too, so forcing never removes
        // something like a FIFO.
        var blocked = SourceBlock(currentSource, linksSupported);
        if (blocked is not null)
        {
            return blocked;
        }

        // A folder that still matches the baseline falls in here as Safe. Only a folder that
        // changed is Blocked below.
        if (SameObject(currentSource, expectedSource))
        {
            return LooseConflictVerdict.Safe;
        }

        if (currentSource.Type == FolderObjectType.Directory)
        {
            return LooseConflictVerdict.Blocked(LooseConflictReason.SourceIsDirectory);
        }

        return LooseConflictVerdict.Conflict(ChangeReason(expectedSource, currentSource), canForce: true);
    }

    /// <summary>
    /// <para>
    /// Collapses the two verdicts a rename gets — the old path compared against the baseline
    /// (the delete side) and the new one against the session (the write side) — into the one
    /// the UI shows, and from which one of Apply/Revert/Not-now is offered.
    /// </para>
    /// <para>
    /// Asymmetric by design: a changed old path (something was written over the file being
    /// moved away) blocks even when the new path would otherwise be safe, while a changed NEW
    /// path under a still-clean old one is a deletion conflicting with a later edit — the same
    /// shape as modify/delete, and resolvable by revert or by forcing the copy.
    /// </para>
    /// </summary>
    public static LooseConflictVerdict CombineRename(
        LooseConflictVerdict deleteSide, LooseConflictVerdict writeSide)
    {
        ArgumentNullException.ThrowIfNull(deleteSide);
        ArgumentNullException.ThrowIfNull(writeSide);

        // Delete-side blocks are checked first, so when both sides are blocked the delete side's
        // reason is the one shown.
        if (deleteSide.Status == FolderChangeConflict.Blocked)
        {
            return deleteSide;
        }

        if (writeSide.Status == FolderChangeConflict.Blocked)
        {
            return writeSide;
        }

        // One side said the rename is both still needed and still forcible: the other side
        // cannot then be "already applied" or "no longer changed" — those would mean no
        // rename at all — so Not now is not wrongly offered either.
        if (deleteSide.Status == FolderChangeConflict.Conflict
            || writeSide.Status == FolderChangeConflict.Conflict)
        {
            // When both sides conflict, the delete side's reason wins.
            var reason = deleteSide.Status == FolderChangeConflict.Conflict
                ? deleteSide.Reason
                : writeSide.Reason;
            // One side with a conflict that cannot be forced makes the whole rename unforcible. An
            // AlreadyApplied or Safe side on the other end does not stop forcing.
            return LooseConflictVerdict.Conflict(
                reason,
                ForcibleOrNoConflict(deleteSide) && ForcibleOrNoConflict(writeSide));
        }

        // A single side still needing work keeps the rename Safe. For example, a delete side that
        // is Safe with a write side that is AlreadyApplied gives Safe, not AlreadyApplied.
        if (deleteSide.Status == FolderChangeConflict.Safe
            || writeSide.Status == FolderChangeConflict.Safe)
        {
            return LooseConflictVerdict.Safe;
        }

        if (deleteSide.Status == FolderChangeConflict.NoLongerChanged
            || writeSide.Status == FolderChangeConflict.NoLongerChanged)
        {
            return LooseConflictVerdict.NoLongerChanged;
        }

        // Reached only when both sides are AlreadyApplied.
        return LooseConflictVerdict.AlreadyApplied;
    }

    /// <summary>
    /// Which relative paths name the same entry while not being the same spelling — the only
    /// rename shape a case-insensitive folder accepts, and the only one whose old and new
    /// paths can look like one entry in a guard (see <see cref="LooseRenameCheck.NamesAreOneEntry"/>).
    /// An exact-case rename changes nothing, so it is not this.
    /// </summary>
    public static bool IsCaseOnlyRename(string oldRelativePath, string newRelativePath)
    {
        ArgumentNullException.ThrowIfNull(oldRelativePath);
        ArgumentNullException.ThrowIfNull(newRelativePath);

        // "a/Readme" against "a/README" is true. Identical spellings, or names that differ beyond
        // case, are false.
        return !string.Equals(oldRelativePath, newRelativePath, StringComparison.Ordinal)
            && string.Equals(oldRelativePath, newRelativePath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Decides a rename from its two observed paths — the flow's whole decision, so it is
    /// tested as one piece rather than as the glue between a guard and two verdict calls.
    /// </summary>
    public static LooseRenameVerdict ForRename(LooseRenameCheck check)
    {
        ArgumentNullException.ThrowIfNull(check);

        // This depends only on the spellings, not on what the folder holds at either path.
        var sameObject = IsCaseOnlyRename(check.OldRelativePath, check.NewRelativePath);

        // Only an entry that still exists under the old name takes this arm. A vanished old name
        // goes through the ordinary delete-and-write pair below.
        if (check.NamesAreOneEntry && !check.CurrentOld.IsAbsent)
        {
            // Two different names that lead to one entry: deleting the old name would remove
            // the only copy.
            if (!sameObject)
            {
                return new LooseRenameVerdict(
                    LooseRenameOperation.DeleteAndWrite,
                    LooseConflictVerdict.Blocked(LooseConflictReason.NamesShareOneEntry));
            }

            return new LooseRenameVerdict(
                LooseRenameOperation.RenameCaseOnly,
                ForCaseOnlyRename(check));
        }

        // A missing "old" is the naturally-landed case: by completion time the losing
        // spelling is already gone and only the current one remains — which is the
        // "already applied" state when the sides agree. A dead name is never written back.
        var deleteSide = ForDelete(check.ExpectedOld, check.CurrentOld, check.LinksSupported);
        // ForWrite throws when the session side is absent, so a rename check must always carry the
        // session's copy of the new path.
        var writeSide = ForWrite(
            check.ExpectedNew, check.CurrentNew, check.Session,
            check.SessionLink, check.LinksSupported);
        var combined = CombineRename(deleteSide, writeSide);

        // A case-only rename whose two spellings both still exist as separate entries: the
        // combination of the two sides can't see that, so it is decided here on the raw pair.
        if (sameObject
            && !check.CurrentOld.IsAbsent
            && !check.CurrentNew.IsAbsent
            && combined.Status != FolderChangeConflict.Blocked)
        {
            combined = LooseConflictVerdict.Conflict(LooseConflictReason.BothNamesExist, canForce: true);
        }

        return new LooseRenameVerdict(LooseRenameOperation.DeleteAndWrite, combined);
    }

    /// <summary>
    /// The case-only arm of a rename — decided on its own so this rule set never claims a
    /// distinction the platform cannot record.
    /// </summary>
    private static LooseConflictVerdict ForCaseOnlyRename(LooseRenameCheck check)
    {
        var blocked = SessionBlock(check.Session, check.SessionLink, check.LinksSupported);
        if (blocked is not null)
        {
            return blocked;
        }

        // Either spelling may be the one the entry currently has, depending on when this runs.
        var current = check.CurrentOld;
        var sourceBlocked = SourceBlock(current, check.LinksSupported);
        if (sourceBlocked is not null)
        {
            return sourceBlocked;
        }

        // A directory cannot be renamed into its own scheduled state here (the write could not
        // land), and a whole tree is never what this action is for.
        if (current.Type == FolderObjectType.Directory)
        {
            return LooseConflictVerdict.Blocked(LooseConflictReason.SourceIsDirectory);
        }

        // Either the untouched old state or the session's result counts as Safe, so a rerun after
        // the rename landed is accepted.
        if (SameObject(current, check.ExpectedOld) || SameObject(current, check.Session))
        {
            return LooseConflictVerdict.Safe;
        }

        return LooseConflictVerdict.Conflict(ChangeReason(check.ExpectedOld, current), canForce: true);
    }

    /// <summary>
    /// The session-side refusal shared by every check of this shape — the session's copy is
    /// the apply's source, so an item Zensavex couldn't materialise is refused before anything
    /// else is asked.
    /// </summary>
    private static LooseConflictVerdict? SessionBlock(
        LooseObjectFingerprint session, LinkTargetSafety? sessionLink, bool linksSupported)
    {
        if (!IsWritable(session.Type))
        {
            return LooseConflictVerdict.Blocked(LooseConflictReason.UnsupportedObject);
        }

        if (IsLink(session.Type))
        {
            if (!linksSupported)
            {
                return LooseConflictVerdict.Blocked(LooseConflictReason.LinksUnsupportedOnThisPlatform);
            }

            // A missing classification (null) is treated like an escape, so a link is written only
            // when it was positively classified as InsideRoot.
            if (sessionLink != LinkTargetSafety.InsideRoot)
            {
                return LooseConflictVerdict.Blocked(LooseConflictReason.LinkEscapesSourceRoot);
            }
        }

        return null;
    }

    /// <summary>
    /// The source-side refusal shared by every check of this shape — an item Zensavex can neither
    /// adopt nor replace safely is <c>Blocked</c> before the check's own comparisons run, so a
    /// FIFO under the name never reads as a plain "source changed" a force could then trash.
    /// </summary>
    private static LooseConflictVerdict? SourceBlock(LooseObjectFingerprint current, bool linksSupported)
    {
        // An item of a kind Zensavex can't write is never assumed writable.
        if (!IsWritable(current.Type) && !current.IsAbsent)
        {
            return LooseConflictVerdict.Blocked(LooseConflictReason.UnsupportedObject);
        }

        // Unlike the session side, a link already in the source is not checked for escape here.
        // Only platform support matters.
        if (IsLink(current.Type) && !linksSupported)
        {
            return LooseConflictVerdict.Blocked(LooseConflictReason.LinksUnsupportedOnThisPlatform);
        }

        return null;
    }

    /// <summary>
    /// Which reason names the divergence: the vanishing and the reappearing case the source's
    /// own kind, because telling a user that file.txt <i>changed</i> when it is now a folder
    /// hides a difference that needs a different decision — and a dead link that changed its
    /// target is not a change to a file.
    /// </summary>
    private static LooseConflictReason ChangeReason(
        LooseObjectFingerprint expected, LooseObjectFingerprint current)
    {
        if (expected.IsAbsent)
        {
            return LooseConflictReason.SourceAppearedWithOtherContent;
        }

        if (current.IsAbsent)
        {
            return LooseConflictReason.SourceDeletedSinceBaseline;
        }

        return SameClass(expected.Type, current.Type)
            ? LooseConflictReason.SourceChangedSinceBaseline
            : LooseConflictReason.SourceTypeChanged;
    }

    /// <summary>
    /// Whether a check's verdict lets the reconciler force it through: conflicts must be
    /// forcible, clean states (already applied, unchanged) never block, so "no conflict" and
    /// "forcible conflict" both permit the combined rename to be forced.
    /// </summary>
    private static bool ForcibleOrNoConflict(LooseConflictVerdict verdict) =>
        verdict.Status != FolderChangeConflict.Conflict || verdict.CanForce;

    private static bool IsFile(FolderObjectType type) =>
        type is FolderObjectType.File or FolderObjectType.ExecutableFile;

    private static bool IsLink(FolderObjectType type) =>
        type is FolderObjectType.Symlink or FolderObjectType.Junction;

    /// <summary>
    /// Whether Zensavex can materialise this kind in a session or the original folder — the same bar the
    /// folder-change guard applies to a path, because a check is the last gate before a
    /// writer runs and `mkfifo`-style services are not something an apply may create.
    /// </summary>
    private static bool IsWritable(FolderObjectType type) =>
        IsFile(type) || IsLink(type) || type == FolderObjectType.Directory;

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this reads as (both are files) or (identical kinds).
    /// </summary>
    private static bool SameClass(FolderObjectType a, FolderObjectType b) =>
        IsFile(a) && IsFile(b) || a == b;

    /// <summary>
    /// A recorded mode wins over the stored type. For example, mode 0x1ED (rwxr-xr-x) &amp; 0x40 is
    /// nonzero, so it is executable; 0x1A4 (rw-r--r--) &amp; 0x40 is 0, so it is not.
    /// </summary>
    private static bool IsExecutable(LooseObjectFingerprint fingerprint) =>
        (fingerprint.UnixMode is { } mode
            ? (mode & OwnerExecuteBit) != 0
            : fingerprint.Type == FolderObjectType.ExecutableFile);

    // ================================================================
    // Link policy — shared by the flow's check (refuse a link in a confined change) and the
    // link change's own enforcement, so the two can never reach different verdicts about the
    // same token.
    // ================================================================

    /// <summary>
    /// Classifies a link token for <paramref name="canonicalSourceRoot"/>: inside means the
    /// token stays within the same canonical root string, after resolving against the
    /// link's parent folder (a relative token is resolved against that folder, not the
    /// root). Only used for checking, never to read or write a filesystem — a Windows
    /// project can review a logged macOS token and vice versa, so the existence of the
    /// link on this platform says nothing about the session's or the project's.
    /// </summary>
    public static LinkTargetSafety ClassifyLinkTarget(
        string canonicalSourceRoot,
        string linkRelativePath,
        string target,
        bool windowsPaths,
        FolderPathComparer sourceComparer)
    {
        ArgumentException.ThrowIfNullOrEmpty(canonicalSourceRoot);
        ArgumentNullException.ThrowIfNull(sourceComparer);

        // The link's own path must be a well-formed relative path; a bad one is the caller's
        // mistake, not an escape.
        var reason = FolderPathRules.StructuralReason(linkRelativePath);
        if (reason is not null)
        {
            throw new ArgumentException(reason, nameof(linkRelativePath));
        }

        // An empty target or an embedded NUL cannot be resolved to any entry, so it is never
        // counted as inside.
        if (string.IsNullOrEmpty(target) || target.Contains('\0'))
        {
            // "..", ".", separator and null-termination inserted inside an entry: none is an
            // entry name, and all of them climb.
            return LinkTargetSafety.EscapesRoot;
        }

        // Windows accepts both separators, so "..\x" climbs the same way "../x" does. Elsewhere a
        // backslash is an ordinary name character.
        var separator = windowsPaths ? new[] { '/', '\\' } : ['/'];

        // Which platform a target can BE an absolute path on is part of the decision, so it
        // cannot come from a caller's flag: `target.StartsWith('/')` in particular marks a
        // root-anchored path absolute on Windows + reports it as escaping with a reason as
        // if it had been stored.
        if (!IsAbsolute(target, windowsPaths, out var ambiguous))
        {
            if (ambiguous)
            {
                // Root-anchored or drive-relative: this POSITION says nothing about where it
                // lands later; it was never inside the root.
                return LinkTargetSafety.EscapesRoot;
            }

            // The link's own path always uses '/'. Its separator count is the depth of the link's
            // parent: "a/b/link" gives 2, so "../../x" stays inside while "../../../x" escapes.
            if (!StaysUnderRoot(linkRelativePath.Split('/').Length - 1, target.Split(separator)))
            {
                return LinkTargetSafety.EscapesRoot;
            }

            return LinkTargetSafety.InsideRoot;
        }

        // An absolute target must begin with every component of the root.
        var rootParts = SplitAbsolute(canonicalSourceRoot, windowsPaths);
        var targetParts = SplitAbsolute(target, windowsPaths);
        if (rootParts is null || targetParts is null || targetParts.Count < rootParts.Count)
        {
            return LinkTargetSafety.EscapesRoot;
        }

        for (var i = 0; i < rootParts.Count; i++)
        {
            // The volume is matched exactly; each folder by the root's OWN file-system policy.
            var comparison = i == 0 && windowsPaths ? StringComparison.OrdinalIgnoreCase : sourceComparer.Comparison;
            if (!string.Equals(rootParts[i], targetParts[i], comparison))
            {
                return LinkTargetSafety.EscapesRoot;
            }
        }

        // An absolute target can still leave the root: it names it, then climbs back above it
        // before settling — same component arithmetic as the relative arm, applied to what
        // remains after the root itself.
        if (!StaysUnderRoot(0, targetParts.Skip(rootParts.Count)))
        {
            return LinkTargetSafety.EscapesRoot;
        }

        return LinkTargetSafety.InsideRoot;
    }

    /// <summary>
    /// Replays each component of a relative path and reports a <c>..</c> that climbs above
    /// where it started — with nothing above it still standing inside the root, the
    /// settled position is gone and the named-root check on the resolved path takes over.
    /// </summary>
    private static bool StaysUnderRoot(int depth, IEnumerable<string> parts)
    {
        foreach (var part in parts)
        {
            // Empty parts come from doubled or trailing separators, and "." stays put. Neither
            // changes depth.
            if (part is "" or ".")
            {
                continue;
            }

            if (part == "..")
            {
                // Depth is counted, not a stack, so "a/../.." at depth 0 fails on the second "..".
                if (--depth < 0)
                {
                    return false;
                }
            }
            else
            {
                depth++;
            }
        }

        return true;
    }

    /// <summary>
    /// Whether the token is absolute on the named platform, using that platform's own
    /// rules rather than inferring from leading characters — a drive-relative token on
    /// Windows is relative to the platform's CURRENT drive per folder, which is neither
    /// confinement proof nor a deterministic escape, so it is classified ambiguous and
    /// never resolved against a hardcoded drive.
    /// </summary>
    private static bool IsAbsolute(string target, bool windowsPaths, out bool ambiguous)
    {
        ambiguous = false;
        if (!windowsPaths)
        {
            // The target is never empty here, because the caller has already returned for empty
            // targets.
            return target[0] == '/';
        }

        // A UNC or device prefix, in either separator, is absolute.
        if (target.StartsWith(@"\\", StringComparison.Ordinal) || target.StartsWith("//", StringComparison.Ordinal))
        {
            return true;
        }

        // "C:\x" and "C:/x" are absolute. "C:" and "C:x" depend on that drive's current folder, so
        // they are ambiguous.
        if (target.Length >= 2 && target[1] == ':' && char.IsAsciiLetter(target[0]))
        {
            if (target.Length >= 3 && (target[2] == '/' || target[2] == '\\'))
            {
                return true;
            }

            ambiguous = true;
            return false;
        }

        // "\x" or "/x" on Windows is rooted on the current drive, which is not known here, so it
        // is ambiguous too.
        if (target[0] is '/' or '\\')
        {
            ambiguous = true;
        }

        return false;
    }

    /// <summary>
    /// Splits an absolute path into its comparable components: the root (a drive `C:\` on
    /// Windows, <c>/</c> elsewhere) followed by each folder. Relative tokens are the
    /// caller's business — a relative result would need a base and so couldn't be
    /// considered escaping without one. Windows-forms prefixes (<c>\\?\</c>,
    /// <c>\\server\share</c>) are reduced to the same root-plus-folders shape before
    /// comparing, so a prefix never compares differently from the same spelling without
    /// it.
    /// </summary>
    /// <returns>
    /// Null when the path isn't absolute on the named platform — relative tokens and drive-relative
    /// Windows tokens have no base to compare against, which is not an escape (see
    /// ClassifyLinkTarget).
    /// </returns>
    private static List<string>? SplitAbsolute(string path, bool windowsPaths)
    {
        if (!windowsPaths)
        {
            // Indexing the first character assumes a non-empty path. Both callers pass strings
            // already checked to be non-empty.
            if (path[0] != '/')
            {
                return null;
            }

            // The root, then each folder.
            var posix = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            var shaped = new List<string>(1 + posix.Length);
            // SetCount sizes the list so its span can be filled directly. For "/a/b" the result is
            // ["/", "a", "b"]. A ".." is kept as a part for StaysUnderRoot to replay.
            CollectionsMarshal.SetCount(shaped, 1 + posix.Length);
            var destination = CollectionsMarshal.AsSpan(shaped);
            var filled = 0;
            destination[filled++] = "/";
            ReadOnlySpan<string> posixParts = posix;
            posixParts.CopyTo(destination[filled..]);
            filled += posixParts.Length;
            return shaped;
        }

        var normalized = path.Replace('/', '\\');

        // Reduce the device/UNC prefixes to plain `X:\...` or `\\server\share` form.
        if (normalized.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
        {
            // "\\?\UNC\srv\share\x" becomes "\\srv\share\x", so it compares equal to the plain UNC
            // spelling.
            normalized = @"\\" + normalized[8..];
        }
        else if (normalized.StartsWith(@"\\?\", StringComparison.Ordinal))
        {
            // "\\?\C:\x" becomes "C:\x".
            normalized = normalized[4..];
        }
        else if (normalized.StartsWith(@"\\.\", StringComparison.Ordinal))
        {
            // Device namespace — not a file-system root to confine.
            return null;
        }

        // UNC: `\\server\share\rest` — the server/share pair is the root.
        if (normalized.StartsWith(@"\\", StringComparison.Ordinal))
        {
            var body = normalized[2..].Split('\\', StringSplitOptions.RemoveEmptyEntries);
            // A UNC path needs both a server and a share to form a root. "\\srv" alone returns
            // null, which the caller classifies as escaping.
            if (body.Length < 2)
            {
                return null;
            }

            // The server and share are one component, so a target on another share of the same
            // server differs at the first component.
            var unc = new List<string> { @"\\" + body[0] + @"\" + body[1] };
            unc.AddRange(body.Skip(2));
            return unc;
        }

        // Drive-absolute: `C:\` root, which is what a `C:\`-prefixed source path reduces
        // to. Drive-relative (`C:folder`) classifies ambiguous in IsAbsolute, never here.
        if (normalized.Length >= 3 && normalized[1] == ':' && normalized[2] == '\\' && char.IsAsciiLetter(normalized[0]))
        {
            // The root component is "C:" without the backslash. For "C:\a\b" the result is ["C:",
            // "a", "b"].
            var rootDrive = normalized[..2];
            var parts = normalized[3..].Split('\\', StringSplitOptions.RemoveEmptyEntries);
            var shaped = new List<string>(1 + parts.Length);
            CollectionsMarshal.SetCount(shaped, 1 + parts.Length);
            var destination = CollectionsMarshal.AsSpan(shaped);
            var filled = 0;
            destination[filled++] = rootDrive;
            ReadOnlySpan<string> partsSpan = parts;
            partsSpan.CopyTo(destination[filled..]);
            filled += partsSpan.Length;
            return shaped;
        }

        return null;
    }

    /// <summary>
    /// The sentence shown to the user for a reason; null when there is none.
    /// </summary>
    public static string? Describe(LooseConflictReason reason) => reason switch
    {
        LooseConflictReason.None => null,
        LooseConflictReason.SourceChangedSinceBaseline =>
            "It was changed in the original folder after the session started.",
        LooseConflictReason.SourceDeletedSinceBaseline =>
            "It was deleted from the original folder after the session started.",
        LooseConflictReason.SourceAppearedWithOtherContent =>
            "Something else with this name appeared in the original folder after the session started.",
        LooseConflictReason.SourceTypeChanged =>
            "It became a different kind of item (a file, a folder or a link) in the original folder"
            + " after the session started.",
        LooseConflictReason.SourceIsDirectory =>
            "The original folder has a folder here, and Zensavex never replaces a whole folder.",
        LooseConflictReason.BothNamesExist =>
            "The original folder has this name in both spellings, so changing only its case"
            + " would overwrite the other one.",
        LooseConflictReason.LinkEscapesSourceRoot =>
            "The link points outside the original folder, so Zensavex won't create it there.",
        LooseConflictReason.LinksUnsupportedOnThisPlatform =>
            "Links can't be created in the original folder on this computer, so Zensavex can't"
            + " change one there.",
        LooseConflictReason.UnsupportedObject =>
            "It isn't a file, a folder or a link Zensavex can bring back.",
        LooseConflictReason.ParentIsLink =>
            "A folder on the way to it is a link in the original folder, and Zensavex never writes"
            + " through a link.",
        LooseConflictReason.ParentNotDirectory =>
            "Something on the way to it isn't a folder in the original folder.",
        LooseConflictReason.NotWritable =>
            "Zensavex can't write to that folder in the original folder.",
        LooseConflictReason.ReadOnlyFile =>
            "It is read-only in the original folder. Clear Read-only on it first.",
        LooseConflictReason.InvalidName =>
            "Its name can't be written safely in the original folder.",
        LooseConflictReason.OwnedByRepository =>
            "It belongs to a repository, and comes back through git.",
        LooseConflictReason.Excluded =>
            "It was excluded from the session.",
        LooseConflictReason.SessionChangedSinceReview =>
            "The session's copy changed since you reviewed it. Review it again.",
        LooseConflictReason.Unreadable =>
            "Zensavex can't read it in the original folder.",
        LooseConflictReason.NamesShareOneEntry =>
            "Both names lead to the same file in the original folder, so renaming it could delete"
            + " the only copy.",
        LooseConflictReason.SessionUnreadable =>
            "Zensavex can't read the session's copy of it.",
        LooseConflictReason.DirectoryNotEmpty =>
            "The folder holds other items in the original folder, so Zensavex won't delete it. Move"
            + " them out first.",
        _ => throw new ArgumentOutOfRangeException(nameof(reason), reason, null),
    };
}

/// <summary>
/// The verdict for one change: a status, and the reason behind it when there is one.
/// </summary>
/// <param name="Status">The button. <see cref="FolderChangeConflict.None"/> has no place here — the guard compares the two sides for that.</param>
/// <param name="Reason">The subject's own reason; <see cref="LooseConflictReason.None"/> for the clean states.</param>
/// <param name="CanForce">
/// <see langword="false"/> means the conflict cards offer Not now instead of apply-anyway — and surfaces such as the
/// rename completion button must not silently force-complete the rename as though it were
/// conflict-free.
/// </param>
public sealed record LooseConflictVerdict(
    FolderChangeConflict Status, LooseConflictReason Reason, bool CanForce)
{
    /// <summary>
    /// The applied-the-session's-way state: the source now holds what the session does, so
    /// there is nothing to write and nothing the user actually controls (Revert here is what
    /// Not now means).
    /// </summary>
    public static LooseConflictVerdict AlreadyApplied { get; } =
        new(FolderChangeConflict.AlreadyApplied, LooseConflictReason.None, false);

    /// <summary>
    /// The source is still what everyone agreed it was: the change can be written as it is,
    /// with nothing to force.
    /// </summary>
    public static LooseConflictVerdict Safe { get; } =
        new(FolderChangeConflict.Safe, LooseConflictReason.None, false);

    /// <summary>
    /// The spelling matches but the desired state is already there — a revert whose targets
    /// raced away, or an old path whose only entry has already finished moving.
    /// </summary>
    public static LooseConflictVerdict NoLongerChanged { get; } =
        new(FolderChangeConflict.NoLongerChanged, LooseConflictReason.None, false);

    /// <summary>A disagreement the user can accept by forcing (the default), or just Not now.</summary>
    public static LooseConflictVerdict Conflict(LooseConflictReason reason, bool canForce = true) =>
        new(FolderChangeConflict.Conflict, reason, canForce);

    /// <summary>
    /// Structural: nothing acknowledgement can act on — access is needed first.
    /// </summary>
    public static LooseConflictVerdict Blocked(LooseConflictReason reason) =>
        new(FolderChangeConflict.Blocked, reason, false);
}
