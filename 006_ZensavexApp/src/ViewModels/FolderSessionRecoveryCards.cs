using System.Collections.Generic;
using System.Linq;
using Lucide.Avalonia;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The recovery card for a <see cref="FolderSessionNodeViewModel"/> that is stopped in one of the blocked
/// states: an icon, a title, an optional message, whether it is announced assertively, and a ladder of
/// <see cref="FolderSessionRecoveryActionItem"/> rows.
///
/// <b>Nothing here decides anything or touches session state.</b> Which card a session is acted on from is
/// still chosen by <see cref="FolderSessionNodeViewModel.RecoveryKind"/>; this only re-expresses that
/// choice as data, with words that name the folder the session was prepared for rather than "the
/// original folder" where that folder is known.
/// </summary>
public static class FolderSessionRecoveryCards
{
    /// <summary>
    /// Which actions a kind offers, in display order.
    /// </summary>
    public static IReadOnlyList<FolderSessionRecoveryAction> ActionsFor(FolderSessionRecoveryKind kind) => kind switch
    {
        FolderSessionRecoveryKind.Apply =>
            new[]
            {
                FolderSessionRecoveryAction.RollBack, FolderSessionRecoveryAction.FinishApplying,
                FolderSessionRecoveryAction.ShowBackups, FolderSessionRecoveryAction.MarkAsFixed,
            },
        FolderSessionRecoveryKind.Preparation =>
            new[] { FolderSessionRecoveryAction.Discard, FolderSessionRecoveryAction.ShowFolder },
        FolderSessionRecoveryKind.Unreadable =>
            new[] { FolderSessionRecoveryAction.Forget, FolderSessionRecoveryAction.ShowFolder },
        FolderSessionRecoveryKind.NewerSchema =>
            new[] { FolderSessionRecoveryAction.ShowFolder },
        FolderSessionRecoveryKind.CleanupPending =>
            new[] { FolderSessionRecoveryAction.RetryCleanup, FolderSessionRecoveryAction.ShowFolder },
        FolderSessionRecoveryKind.OpenElsewhere => System.Array.Empty<FolderSessionRecoveryAction>(),
        FolderSessionRecoveryKind.StoppedWithZensavex =>
            new[] { FolderSessionRecoveryAction.ReviewChanges, FolderSessionRecoveryAction.RelaunchAgent },
        FolderSessionRecoveryKind.PendingMerge =>
            new[] { FolderSessionRecoveryAction.Resolve },
        _ => System.Array.Empty<FolderSessionRecoveryAction>(),
    };

    /// <summary>
    /// The card a session tile gets, or null where there is nothing for this window to report.
    /// </summary>
    public static FolderSessionRecoveryCard? For(FolderSessionNodeViewModel session)
    {
        // A session with no RecoveryKind is not blocked and gets no card. A kind that is set but
        // not listed below still gets a card, with an empty title and no message.
        if (session.RecoveryKind is not { } kind)
            return null;

        // This name is built into the Apply and Preparation texts. When the session has no folder,
        // or the folder has no display name, the wording falls back to a generic phrase. For
        // example, the Preparation message then reads "Nothing in the original folder changed."
        var folder = session.Folder?.DisplayName ?? "the original folder";

        // Only Apply, Preparation and Unreadable are announced assertively. They describe work
        // that stopped partway or records that cannot be read. The other kinds only report where
        // to carry on. StoppedWithZensavex has no message, so its card is just the title and its two
        // actions.
        var (icon, title, message, assertive) = kind switch
        {
            FolderSessionRecoveryKind.Apply => (
                LucideIconKind.TriangleAlert,
                $"Applying files to {folder} didn't finish",
                $"{folder} may be partly updated. Roll back puts back every file Zensavex changed, from the " +
                "backups it kept; Finish applying writes the rest. Nothing is deleted automatically.",
                true),
            FolderSessionRecoveryKind.Preparation => (
                LucideIconKind.TriangleAlert,
                "Preparing this session didn't finish",
                "Zensavex couldn't take back everything it had made for it. Nothing in " + folder + " changed.",
                true),
            FolderSessionRecoveryKind.Unreadable => (
                LucideIconKind.CircleAlert,
                "Zensavex can't read this session's records",
                "Nothing is deleted automatically. Forgetting the session keeps its files on disk.",
                true),
            FolderSessionRecoveryKind.NewerSchema => (
                LucideIconKind.RefreshCcw,
                "Opened by a newer Zensavex",
                "A newer version of Zensavex wrote this session's records. Open it there: this Zensavex leaves it " +
                "as it is.",
                false),
            FolderSessionRecoveryKind.CleanupPending => (
                LucideIconKind.TrashX,
                "Some files couldn't be removed",
                "Zensavex tries again each time it starts.",
                false),
            FolderSessionRecoveryKind.OpenElsewhere => (
                LucideIconKind.AppWindow,
                "Open in another Zensavex window",
                "Another Zensavex window is using this session. Carry on there; nothing can be done with it " +
                "here meanwhile.",
                false),
            FolderSessionRecoveryKind.StoppedWithZensavex => (
                LucideIconKind.CircleStop,
                "The agent stopped when Zensavex closed",
                (string?)null,
                false),
            FolderSessionRecoveryKind.PendingMerge => (
                LucideIconKind.GitMerge,
                "A merge into " + PendingBranch(session) + " is in progress",
                PendingRepository(session) +
                " stopped at conflicts in your original checkout. Resolve them there to finish the merge.",
                false),
            _ => (LucideIconKind.RefreshCcw, string.Empty, (string?)null, false),
        };

        // The ladder is copied into a list here, so the card keeps a fixed set of rows in
        // ActionsFor's order. It is not re-evaluated each time the tile reads it. OpenElsewhere
        // yields an empty ladder, but its card is still returned so the title and message are
        // shown.
        var actions = ActionsFor(kind)
            .Select(a => Item(session, a))
            .ToList();
        // The kind is stored on the card so SameCard can compare it directly. A new kind always
        // means a new card, even if the title text happened to match.
        return new FolderSessionRecoveryCard(kind, icon, title, message, assertive, actions);
    }

    /// <summary>
    /// True where two cards would render the same ladder — for the tile's change detection, which must
    /// replace a card the records have changed and leave alone one nothing about them has.
    /// </summary>
    public static bool SameCard(FolderSessionRecoveryCard? a, FolderSessionRecoveryCard? b)
    {
        // Two nulls count as the same card, so a tile with no card stays untouched. A card
        // appearing or disappearing always counts as a change.
        if (a is null || b is null)
            return a is null && b is null;
        // Icon, assertiveness and each row's IsPrimary/IsDestructive are left out of the
        // comparison because For derives them from Kind and Action alone. Comparing Kind and each
        // row's Action therefore covers them. Message is compared because it carries the folder
        // name or the pending merge's branch and path. A rename or a new pending merge changes it,
        // so the card is replaced even when the kind stays the same.
        return a.Kind == b.Kind
            && a.Title == b.Title
            && a.Message == b.Message
            && a.Actions.Select(x => (x.Action, x.Label)).SequenceEqual(b.Actions.Select(x => (x.Action, x.Label)));
    }

    /// <summary>
    /// One ladder row. The discards and destructive actions are red; the rest are plain.
    /// </summary>
    private static FolderSessionRecoveryActionItem Item(
            FolderSessionNodeViewModel session, FolderSessionRecoveryAction action)
        => action switch
        {
            FolderSessionRecoveryAction.RollBack =>
                new FolderSessionRecoveryActionItem(session, action, "Roll back…", IsPrimary: false, IsDestructive: true),
            FolderSessionRecoveryAction.FinishApplying =>
                new FolderSessionRecoveryActionItem(session, action, "Finish applying…", IsPrimary: false, IsDestructive: true),
            FolderSessionRecoveryAction.ShowBackups =>
                new FolderSessionRecoveryActionItem(session, action, "Show backups", IsPrimary: false, false),
            FolderSessionRecoveryAction.MarkAsFixed =>
                new FolderSessionRecoveryActionItem(session, action, "Mark as fixed…", IsPrimary: false, false),
            FolderSessionRecoveryAction.Discard =>
                new FolderSessionRecoveryActionItem(session, action, "Discard…", IsPrimary: false, IsDestructive: true),
            FolderSessionRecoveryAction.ShowFolder =>
                new FolderSessionRecoveryActionItem(session, action, "Show folder", IsPrimary: false, false),
            FolderSessionRecoveryAction.Forget =>
                new FolderSessionRecoveryActionItem(session, action, "Forget…", IsPrimary: false, IsDestructive: true),
            FolderSessionRecoveryAction.RetryCleanup =>
                new FolderSessionRecoveryActionItem(session, action, "Retry cleanup", IsPrimary: true, false),
            FolderSessionRecoveryAction.ReviewChanges =>
                new FolderSessionRecoveryActionItem(session, action, "Review changes", IsPrimary: true, false),
            FolderSessionRecoveryAction.RelaunchAgent =>
                new FolderSessionRecoveryActionItem(session, action, "Relaunch agent", IsPrimary: false, false),
            FolderSessionRecoveryAction.Resolve =>
                new FolderSessionRecoveryActionItem(session, action, "Resolve conflicts", IsPrimary: true, false),
            _ => new FolderSessionRecoveryActionItem(session, action, action.ToString(), IsPrimary: false, false),
        };

    /// <summary>The branch the session is waiting to land on, for the card's title.</summary>
    private static string PendingBranch(FolderSessionNodeViewModel session)
        => session.RecoveryFacts?.PendingMerges.FirstOrDefault()?.SourceBranch is { Length: > 0 } branch
            ? branch
            : "the original branch";

    /// <summary>"The merge of {repository}" — which of the session's worktrees stopped — for the message.</summary>
    private static string PendingRepository(FolderSessionNodeViewModel session)
        => session.RecoveryFacts?.PendingMerges.FirstOrDefault()?.RelativePath is { Length: > 0 } path
            ? "The merge of " + path
            : "The merge";
}
