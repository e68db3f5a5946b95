using System.Text.Json;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lucide.Avalonia;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Builds inbox rows and the fully populated detail pane behind one:
/// pull-request rows, task rows and agent rows, live and archived.
/// </summary>
public static partial class InboxRowFactory
{
    // The agent's latest message becomes the row headline: its first line,
    // bounded so a long agent message cannot blow the row layout.
    private const int MaxAgentTitleLength = 120;

    // Cap on the comment cards a detail pane shows; comments that mention
    // the user always show.
    internal const int MaxThreadCards = 3;

    /// <summary>
    /// Maps a domain event kind onto the smaller row vocabulary.
    /// </summary>
    public static InboxRowKind KindFor(InboxPrEventKind kind) => kind switch
    {
        InboxPrEventKind.ReviewRequested => InboxRowKind.ReviewRequested,
        InboxPrEventKind.ChangesRequested => InboxRowKind.ChangesRequested,
        InboxPrEventKind.Approved => InboxRowKind.Approved,
        InboxPrEventKind.Commented => InboxRowKind.NewComments,
        InboxPrEventKind.Mention => InboxRowKind.Mention,
        InboxPrEventKind.CheckFailed => InboxRowKind.CheckFailed,
        InboxPrEventKind.PostMergeCheckFailed => InboxRowKind.PostMergeCheckFailed,
        InboxPrEventKind.CheckRecovered => InboxRowKind.CheckRecovered,
        InboxPrEventKind.Merged => InboxRowKind.Merged,
        InboxPrEventKind.Closed => InboxRowKind.Closed,
        _ => InboxRowKind.NewComments
    };

    /// <summary>
    /// Reply covers both comment and mention rows. Every kind without its own case, including
    /// approvals and endings, launches as Address.
    /// </summary>
    private static InboxPrLaunchKind LaunchKindFor(InboxRowKind kind) => kind switch
    {
        InboxRowKind.ReviewRequested => InboxPrLaunchKind.ReviewRequested,
        InboxRowKind.NewComments or InboxRowKind.Mention => InboxPrLaunchKind.Reply,
        InboxRowKind.CheckFailed => InboxPrLaunchKind.CiFailure,
        InboxRowKind.PostMergeCheckFailed => InboxPrLaunchKind.PostMergeCiFailure,
        _ => InboxPrLaunchKind.Activity
    };

    // The ref label for a pull request or merge request: the provider's
    // prefix and number, with "Your" and "Draft" folded in.
    public static string RefPrefixFor(ProviderKind provider, string externalId)
        => provider == ProviderKind.GitLab ? $"MR !{externalId}" : $"PR #{externalId}";

    public static string RefLabelFor(ProviderKind provider, string externalId, bool ownPr, bool isDraft)
    {
        // For example, GitLab "12", authored and draft, gives "Your draft MR !12". The same merge
        // request seen by someone else reads "Draft MR !12".
        var prefix = RefPrefixFor(provider, externalId);
        return ownPr
            ? isDraft ? $"Your draft {prefix}" : $"Your {prefix}"
            : isDraft ? $"Draft {prefix}" : prefix;
    }

    /// <summary>
    /// A PR counts as the user's own only when it is anchored in the inbox because the user
    /// authored it.
    /// </summary>
    private static string RefLabelFor(InboxPrItem item)
        => RefLabelFor(item.Provider, item.ExternalId,
            item.AnchorReason == InboxPrReason.Mine, item.State == PullRequestState.Draft);

    /// <summary>
    /// The title to show for a PR or MR, with the GitLab convention stripped.
    /// GitLab has no draft state: a draft is an open merge request whose title
    /// carries a "Draft:" or "WIP:" prefix, and "Draft" is the chip beside it,
    /// so the cards spell the word out a second time. Reported draft state is
    /// the witness; titles that don't carry the prefix pass through untouched,
    /// and a title that is nothing but the marker keeps it rather than going
    /// blank.
    /// </summary>
    internal static string DisplayTitleFor(InboxPrItem item)
    {
        // Only GitLab drafts are rewritten. Other providers, and GitLab merge requests that are
        // not drafts, always keep their title exactly as reported.
        if (item.Provider != ProviderKind.GitLab
            || item.State != PullRequestState.Draft) return item.Title;

        // Whitespace before the first marker is dropped too, so "  Draft: Fix" is matched as if it
        // started at "Draft:".
        var rest = item.Title.AsSpan().TrimStart();
        var stripped = true;
        // Markers can stack, so passes repeat until a full pass strips nothing. For example,
        // "Draft: WIP: Fix login" loses "Draft:" and then "WIP:", leaving "Fix login".
        while (stripped)
        {
            stripped = false;
            // Markers are tried in array order within a pass, and several can come off in one
            // pass. After each strip the remaining text is trimmed, so the next marker is tested
            // against the next word.
            foreach (var marker in GitLabDraftPrefixes)
            {
                // Matching ignores case, so "draft:" and "wip:" are stripped as well.
                if (!rest.StartsWith(marker, StringComparison.OrdinalIgnoreCase)) continue;
                rest = rest[marker.Length..].TrimStart();
                stripped = true;
            }
        }

        // A title made only of markers, such as "Draft:", would strip to nothing. It keeps the
        // original text so the card never shows a blank title.
        return rest.IsEmpty ? item.Title : rest.ToString();
    }

    // The mono trailer: the source branch on check rows, the target branch
    // on post-merge check rows.
    private static string? MetaMonoFor(InboxRowKind kind, InboxPrItem item) => kind switch
    {
        InboxRowKind.CheckFailed or InboxRowKind.CheckRecovered => item.SourceBranch,
        InboxRowKind.PostMergeCheckFailed => item.TargetBranch,
        _ => null
    };

    // The reason clause for a row, or for a review request the login it
    // waits on.
    private static (string? ReasonLabel, string? AwaitingLogin) ReasonFor(InboxRowKind kind, InboxPrItem item)
        => kind switch
        {
            // A review request turns satisfied once the repo's required
            // count is met; only then does green speak for it.
            InboxRowKind.ReviewRequested => item.Facts.ReviewSatisfied
                ? ("Required approvals met", null)
                : (null, item.AuthorLogin),
            _ => (PhraseFor(kind, item), null)
        };

    /// <summary>
    /// The neutral, kind-keyed clause for what happened, with actors and
    /// check names filled in.
    /// </summary>
    public static string PhraseFor(InboxRowKind kind, InboxPrItem item) => kind switch
    {
        InboxRowKind.ReviewRequested
            => item.AuthorLogin is { Length: > 0 } a
                ? InboxPrPhrases.ReviewRequestedBy(a)
                : "Review requested",
        InboxRowKind.ChangesRequested
            => InboxPrPhrases.ChangesRequestedBy(Actors(item, InboxPrEventKind.ChangesRequested)),
        InboxRowKind.Approved
            => InboxPrPhrases.ApprovedBy(Actors(item, InboxPrEventKind.Approved)),
        InboxRowKind.NewComments => CommentPhrase(item),
        InboxRowKind.Mention
            => Actors(item, InboxPrEventKind.Mention) is [{ Length: > 0 } a, ..]
                ? InboxPrPhrases.MentionedYou(a)
                : "You were mentioned",
        InboxRowKind.CheckFailed => InboxPrPhrases.CheckFailed(CheckNames(item, InboxPrEventKind.CheckFailed)),
        InboxRowKind.PostMergeCheckFailed => InboxPrPhrases.CheckFailed(
            CheckNames(item, InboxPrEventKind.PostMergeCheckFailed)),
        InboxRowKind.CheckRecovered => InboxPrPhrases.CheckRecovered(
            CheckNames(item, InboxPrEventKind.CheckRecovered)),
        InboxRowKind.Merged
            => Actors(item, InboxPrEventKind.Merged) is [{ Length: > 0 } m, ..]
                ? InboxPrPhrases.MergedBy(m)
                : EndingActor(item) is { } merger ? InboxPrPhrases.MergedBy(merger) : "Merged",
        InboxRowKind.Closed
            => Actors(item, InboxPrEventKind.Closed) is [{ Length: > 0 } c, ..]
                ? InboxPrPhrases.ClosedBy(c)
                : EndingActor(item) is { } closer ? InboxPrPhrases.ClosedBy(closer) : "Closed",
        _ => InboxRowPresentation.For(kind).KindLabel
    };

    // Who ended a PR when no timeline event supplied one. Null when it was
    // the user themselves.
    private static string? EndingActor(InboxPrItem item)
        => item.Ending is { ActorIsMe: false, ActorLogin: { Length: > 0 } login } ? login : null;

    private static string CommentPhrase(InboxPrItem item)
    {
        var comments = item.Events.Where(e => e.Kind == InboxPrEventKind.Commented).ToList();
        var authors = Distinct(comments.Select(e => e.ActorLogin));
        // The Count check is needed because All is true on an empty list. Without it, a row with
        // no comment events would claim a reply from authors[0], which does not exist.
        if (comments.Count > 0 && authors.Count == 1 && comments.All(e => e.IsReplyToMe))
            return InboxPrPhrases.RepliedToYou(authors[0]);
        // This is reached for several authors, for one author whose comments are not all replies
        // to the user, and for zero comments.
        return InboxPrPhrases.CommentsLeftBy(comments.Count, authors);
    }

    private static IReadOnlyList<string> Actors(InboxPrItem item, InboxPrEventKind kind)
        => Distinct(item.Events.Where(e => e.Kind == kind).Select(e => e.ActorLogin));

    private static IReadOnlyList<string> CheckNames(InboxPrItem item, InboxPrEventKind kind)
        => Distinct(item.Events.Where(e => e.Kind == kind).Select(e => e.Summary));

    // An empty branch name reads as no branch at all.
    private static string? Blank(string? value) => string.IsNullOrEmpty(value) ? null : value;

    /// <summary>
    /// Null, empty and whitespace logins are dropped before de-duplication. Comparison is ordinal,
    /// so "Alice" and "alice" stay as two names. First-seen order is kept, and the phrase helpers
    /// receive names in that order.
    /// </summary>
    private static List<string> Distinct(IEnumerable<string?> names)
        => [.. names.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n!).Distinct(StringComparer.Ordinal)];

    private static InboxDetailViewModel PrDetail(InboxRowViewModel row, InboxPrItem item, InboxRowKind kind, InboxRowPresentation presentation, string source, bool archived, bool finished)
    {
        // Finished rows, whether archived or live, always offer "Open PR" and ignore the kind's
        // usual action.
        var (primary, primaryLabel, primaryUrl) = finished ? open() : PrimaryFor(kind, item);

        var refLabel = RefLabelFor(item);
        var title = DisplayTitleFor(item);
        // Check rows show only the branch the checks ran on. Other rows show "source → target", or
        // nothing when there is no source branch.
        var branch = kind switch
        {
            InboxRowKind.CheckFailed or InboxRowKind.CheckRecovered => Blank(item.SourceBranch),
            InboxRowKind.PostMergeCheckFailed => Blank(item.TargetBranch),
            _ => item.SourceBranch is { Length: > 0 }
                ? $"{item.SourceBranch} → {item.TargetBranch}"
                : null
        };
        var phrase = PhraseFor(kind, item);
        var ago = InboxFormat.Ago(row.EventAt);

        // All three check kinds use the check detail, with their own fixed chip text. Every other
        // kind uses the PR detail and puts the kind's phrase in the chip.
        InboxDetailViewModel detail = kind is InboxRowKind.CheckFailed or InboxRowKind.PostMergeCheckFailed or InboxRowKind.CheckRecovered
            ? new CheckDetailViewModel
            {
                Chip = kind switch
                {
                    InboxRowKind.PostMergeCheckFailed => "Post-merge check failed",
                    InboxRowKind.CheckRecovered => "Check recovered",
                    _ => "Check failed"
                },
                ChipTone = presentation.Tone,
                TimeAgo = ago,
                Source = source,
                RepositoryName = item.RepositoryName,
                RefLabel = refLabel,
                RefUrl = item.ExternalUrl,
                BranchLine = branch,
                Title = title,
                Primary = primary,
                PrimaryLabel = primaryLabel,
                PrimaryUrl = primaryUrl,
                ShowRestore = archived && !finished,
                Pills = CheckPills(kind, item),
                Checks = CheckCards(kind, item)
            }
            : new PrDetailViewModel
            {
                Chip = phrase,
                ChipTone = presentation.Tone,
                TimeAgo = ago,
                Source = source,
                RepositoryName = item.RepositoryName,
                RefLabel = refLabel,
                RefUrl = item.ExternalUrl,
                BranchLine = branch,
                Title = title,
                Primary = primary,
                PrimaryLabel = primaryLabel,
                PrimaryUrl = primaryUrl,
                ShowRestore = archived && !finished,
                Pills = kind == InboxRowKind.ReviewRequested ? ReviewRequestedPills(item) : ReviewKindPills(item),
                // The description is the act's own words: review and comment
                // kinds only. Check and ending rows never set one (see
                // BodyMarkdown on the view model).
                BodyMarkdown = kind is InboxRowKind.ReviewRequested or InboxRowKind.NewComments or InboxRowKind.Mention
                    ? row.Description : null,
                Comments = kind is InboxRowKind.ReviewRequested or InboxRowKind.NewComments or InboxRowKind.Mention
                    ? CommentCards(ThreadToShow(item, archived)) : [],
                ShowComments = kind is InboxRowKind.ReviewRequested or InboxRowKind.NewComments or InboxRowKind.Mention
                    && item.Comments.Count > 0,
                ViewAllLabel = $"View all {item.Comments.Count} comment{(item.Comments.Count == 1 ? string.Empty : "s")} in {source}"
            };
        return detail;

        (InboxPrimaryAction Action, string Label, string Url) open()
            => (InboxPrimaryAction.OpenUrl, "Open PR", item.ExternalUrl);
    }

    /// <summary>
    /// The headline action each inbox row kind offers.
    /// </summary>
    public static (InboxPrimaryAction Action, string Label, string Url) PrimaryFor(
        InboxRowKind kind, InboxPrItem item) => kind switch
    {
        InboxRowKind.ReviewRequested => (InboxPrimaryAction.StartWorkspace, "Review with AI", null!),
        InboxRowKind.ChangesRequested => (InboxPrimaryAction.StartWorkspace, "Address with AI", null!),
        InboxRowKind.Approved => item.State == PullRequestState.Draft
            ? (InboxPrimaryAction.OpenUrl, "Open PR", item.ExternalUrl)
            : (InboxPrimaryAction.MergePr, "Merge PR", item.ExternalUrl),
        InboxRowKind.NewComments or InboxRowKind.Mention => (InboxPrimaryAction.StartWorkspace, "Reply with AI", null!),
        InboxRowKind.Closed => (InboxPrimaryAction.ReopenPr, "Reopen PR", item.ExternalUrl),
        InboxRowKind.Merged => (InboxPrimaryAction.OpenUrl, "Open PR", item.ExternalUrl),
        InboxRowKind.CheckFailed or InboxRowKind.PostMergeCheckFailed =>
            (InboxPrimaryAction.StartWorkspace, "Fix with AI", null!),
        InboxRowKind.CheckRecovered => (
            InboxPrimaryAction.OpenUrl, "Open checks",
            item.Events.FirstOrDefault(e => e.Kind == InboxPrEventKind.CheckRecovered && !string.IsNullOrEmpty(e.Url))?.Url
                ?? item.Checks.FirstOrDefault(c => !string.IsNullOrEmpty(c.Url))?.Url
                ?? item.ExternalUrl),
        _ => (InboxPrimaryAction.OpenUrl, "Open PR", item.ExternalUrl)
    };

    // One pill per distinct review, comment or ending event kind present,
    // then the fact pills.
    private static List<InboxPill> ReviewKindPills(InboxPrItem item)
    {
        List<InboxPill> pills = [];
        // Distinct keeps first-seen order, so pills follow the order in which the kinds first
        // appear among the events.
        foreach (var kind in item.Events.Select(e => e.Kind).Distinct().ToList())
        {
            var itemKind = KindFor(kind);
            var presentation = InboxRowPresentation.For(itemKind);
            // Review-requested and check kinds produce no pill here. Their information reaches the
            // pane through other pills and cards.
            if (kind is InboxPrEventKind.ChangesRequested or InboxPrEventKind.Approved
                or InboxPrEventKind.Commented or InboxPrEventKind.Mention
                or InboxPrEventKind.Merged or InboxPrEventKind.Closed)
            {
                pills.Add(new InboxPill(presentation.TileIcon, PhraseFor(itemKind, item), presentation.Tone));
            }
        }
        // Passing true puts the check and conflict pills before the change counts.
        AddFactPills(pills, item, true);
        return pills;
    }

    // Review requests carry no events of their own, so the pills come from
    // the facts and from the reviews the provider reported.
    private static List<InboxPill> ReviewRequestedPills(InboxPrItem item)
    {
        List<InboxPill> pills = [];
        // This pill is green only when the required approval count is met.
        if (item.Facts.ReviewSatisfied)
            pills.Add(new InboxPill(LucideIconKind.Check, "Required approvals met", NavTone.Green));
        AddFactPills(pills, item);

        var changes = Distinct(item.Reviews
            .Where(r => r.Verdict == PrReviewVerdict.ChangesRequested).Select(r => r.AuthorLogin));
        var approved = Distinct(item.Reviews
            .Where(r => r.Verdict == PrReviewVerdict.Approved).Select(r => r.AuthorLogin));
        if (changes.Count > 0)
            pills.Add(new InboxPill(LucideIconKind.FileDiff,
                InboxPrPhrases.ChangesRequestedBy(changes), NavTone.Red));
        if (approved.Count > 0)
            pills.Add(new InboxPill(LucideIconKind.ThumbsUp,
                InboxPrPhrases.ApprovedBy(approved), NavTone.Green));
        // When nobody has reviewed yet, this muted pill keeps the row from showing no review state
        // at all.
        if (changes.Count == 0 && approved.Count == 0)
            pills.Add(new InboxPill(LucideIconKind.Eye, "Nobody reviewed", NavTone.Muted));

        return pills;
    }

    // Changes and checks first, then mergeability. checksFirst moves the
    // change counts to the end instead.
    private static void AddFactPills(List<InboxPill> pills, InboxPrItem item, bool checksFirst = false)
    {
        var facts = item.Facts;
        InboxPill? changes = null;
        // The change pill needs a file count. The line counts are appended only when both
        // additions and deletions are known. For example, 3 files with +40 −7 reads "3 files · +40
        // −7".
        if (facts.ChangedFiles is { } files)
        {
            changes = new InboxPill(LucideIconKind.Diff,
                facts.Additions is { } added && facts.Deletions is { } deleted
                    ? $"{files} file{(files == 1 ? string.Empty : "s")} · +{added} −{deleted}"
                    : $"{files} file{(files == 1 ? string.Empty : "s")}",
                NavTone.Muted);
        }

        // Change counts go either first or last, never both. The two guarded adds are mutually
        // exclusive.
        if (!checksFirst && changes is not null) pills.Add(changes);
        var checks = ChecksPill(facts);
        if (checks is not null) pills.Add(checks);
        // A null conflict fact adds no pill. Only a known true or false produces one.
        if (facts.HasConflicts is { } conflicts)
            pills.Add(conflicts
                ? new InboxPill(LucideIconKind.TriangleAlert, "Merge conflicts", NavTone.Red)
                : new InboxPill(LucideIconKind.CheckCheck, "No conflicts", NavTone.Green));
        if (checksFirst && changes is not null) pills.Add(changes);
    }

    // Red once any check failed, amber while any are still running, green
    // once all passed. No pill when no checks ran.
    private static InboxPill? ChecksPill(InboxPrFacts facts)
    {
        // A missing or zero total means no checks ran, so no pill is shown.
        if (facts.ChecksTotal is not { } total || total == 0) return null;
        // Failure outranks running. With 1 failed and 2 running out of 5, the pill reads "1 of 5
        // checks failed".
        if (facts.ChecksFailed is { } failed && failed > 0)
            return new InboxPill(LucideIconKind.TriangleAlert,
                $"{failed} of {total} checks failed", NavTone.Red);
        if (facts.ChecksRunning is { } running && running > 0)
            return new InboxPill(LucideIconKind.LoaderCircle,
                $"{running} of {total} checks running", NavTone.Amber);
        return new InboxPill(LucideIconKind.CheckCheck,
            $"All {total} checks passed", NavTone.Green);
    }

    // Check rows: the check counts, the commit the checks ran against, then
    // one pill per other event kind present.
    private static List<InboxPill> CheckPills(InboxRowKind kind, InboxPrItem item)
    {
        List<InboxPill> pills = [];
        var facts = item.Facts;
        var postMerge = kind == InboxRowKind.PostMergeCheckFailed;
        // Post-merge rows count only post-merge checks, and the other check rows count only the
        // rest.
        var namedCount = item.Checks.Count(c => c.IsPostMerge == postMerge);
        if (kind == InboxRowKind.CheckRecovered)
        {
            if (facts.ChecksTotal is { } total && total > 0)
            {
                // On a recovered row the pill still turns red, showing the failure count, while
                // other checks are still failing. Otherwise it reads as all passed.
                pills.Add(new InboxPill(LucideIconKind.CheckCheck,
                    facts.ChecksFailed is { } fixFailed and > 0
                        ? $"{fixFailed} of {total} checks failed" : $"{total} of {total} checks passed",
                    facts.ChecksFailed is > 0 ? NavTone.Red : NavTone.Green));
            }
        }
        else
        {
            // The aggregate count is always at least what we named: if the
            // provider lumped the two together, name only what we can.
            var total = facts.ChecksTotal is { } all && all >= namedCount ? all : namedCount;
            // With no total and no named checks, the total is 0 and the failure pill is left out.
            if (total > 0)
                pills.Add(new InboxPill(LucideIconKind.TriangleAlert,
                    $"{namedCount} of {total} checks failed", NavTone.Red));
        }

        // Post-merge failures name the merge commit CI ran against; the
        // others the branch head.
        var sha = postMerge ? item.MergeCommitShaShort : item.HeadShaShort;
        // A missing short SHA leaves out the commit pill. It is rendered in a monospace font.
        if (!string.IsNullOrEmpty(sha)) pills.Add(new InboxPill(LucideIconKind.GitCommitHorizontal, sha, NavTone.Muted, Mono: true));

        foreach (var eventKind in item.Events.Select(e => e.Kind).Distinct().ToList())
        {
            // Check kinds are already covered by the count pills, and review requests have no
            // phrase pill, so these are skipped.
            if (eventKind is InboxPrEventKind.ReviewRequested or InboxPrEventKind.CheckFailed or InboxPrEventKind.CheckRecovered
                or InboxPrEventKind.PostMergeCheckFailed) continue;
            var itemKind = KindFor(eventKind);
            var presentation = InboxRowPresentation.For(itemKind);
            pills.Add(new InboxPill(presentation.TileIcon, PhraseFor(itemKind, item), presentation.Tone));
        }

        return pills;
    }

    private static List<InboxCheckCard> CheckCards(InboxRowKind kind, InboxPrItem item)
    {
        if (kind == InboxRowKind.CheckRecovered)
        {
            // Recovered cards come from the recovery events. Events without a check name are
            // dropped, because the name is the card's text.
            return item.Events
                .Where(e => e.Kind == InboxPrEventKind.CheckRecovered && !string.IsNullOrEmpty(e.Summary))
                .Select(e => new InboxCheckCard(e.Summary!, NavTone.Green, LucideIconKind.CircleCheck, e.Url, null))
                .ToList();
        }

        var postMerge = kind == InboxRowKind.PostMergeCheckFailed;
        // Failed cards come from the item's check list, filtered to the same post-merge side as
        // namedCount above.
        return item.Checks
            .Where(c => c.IsPostMerge == postMerge)
            .Select(c => new InboxCheckCard(c.Name, NavTone.Red, LucideIconKind.CircleX, c.Url, c.Description))
            .ToList();
    }

    /// <summary>
    /// Which comments a row shows: the comments its events name (matched by
    /// the platform's external id), or all comments when none match. Outside
    /// the archive only the unresolved ones show when there are any.
    /// </summary>
    internal static IReadOnlyList<InboxPrCommentItem> ThreadToShow(InboxPrItem item, bool archived)
    {
        // Only comment and mention events that carry a comment id count. An event without one
        // cannot name a comment.
        var newIds = item.Events
            .Where(e => e.Kind is InboxPrEventKind.Commented or InboxPrEventKind.Mention && e.DetailExternalId is not null)
            .Select(e => e.DetailExternalId!)
            .ToHashSet(StringComparer.Ordinal);
        // Comments are matched to those ids by ordinal comparison of the provider's external id.
        var comments = item.Comments.Where(c => newIds.Contains(c.ExternalId)).ToList();
        // When no event names a shown comment, the whole thread is the fallback, so a comment row
        // never opens with an empty thread.
        if (comments.Count == 0) comments = [.. item.Comments];
        // Resolved comments are hidden only when at least one unresolved comment remains. A fully
        // resolved thread still shows rather than going empty. Archived rows keep resolved
        // comments.
        if (!archived && comments.Any(c => !c.IsResolved))
            comments = [.. comments.Where(c => !c.IsResolved)];
        // Mentions of the user always show; the newest other comments fill
        // up to the cap, and the result reads oldest first.
        var mentioning = comments.Where(c => c.MentionsMe).ToList();
        // Other comments fill the room left after mentions. With 2 mentions and a cap of 3, one
        // other comment shows, the newest. With 5 mentions, Math.Max holds the take at 0 and all 5
        // mentions show, so the cap can be exceeded.
        var others = comments.Where(c => !c.MentionsMe)
            .OrderByDescending(c => c.CreatedAt).Take(Math.Max(0, MaxThreadCards - mentioning.Count));
        // The final ordering is by creation time ascending, whichever group a comment came from.
        return [.. mentioning.Concat(others).OrderBy(c => c.CreatedAt)];
    }

    private static List<InboxCommentCard> CommentCards(IReadOnlyList<InboxPrCommentItem> comments)
        => comments.Select(c =>
        {
            // Labels fall back in order: "You" for the user's own comments, then the login, then
            // "unknown". The label is never empty, so the [..1] slice below is always in range.
            var author = c.AuthorIsMe ? "You" : c.AuthorLogin is { Length: > 0 } login ? login : "unknown";
            // A missing login gets "?" as its avatar rather than the "U" from "unknown". The
            // user's own comments take "Y" from "You".
            var avatar = !c.AuthorIsMe && string.IsNullOrEmpty(c.AuthorLogin) ? "?" : author[..1].ToUpperInvariant();
            // A line number without a file path is dropped, because location is null whenever the
            // path is empty.
            var location = c.FilePath is { Length: > 0 } path
                ? c.Line is { } line ? $"{path} · L{line}" : path
                : null;
            return new InboxCommentCard(avatar, author, InboxFormat.Short(c.CreatedAt), location,
                InboxPanelViewModel.StripImages(c.Body, keepLocalFiles: false), c.MentionsMe, c.IsResolved);
        }).ToList();

    // Task rows carry no events of their own, just the ticket's lifecycle:
    // when it was raised, when it last moved, and where it stands now.
    private static List<InboxFact> TaskFacts(AssignedIssueListItem item, string state)
    {
        List<InboxFact> facts = [new InboxFact("STATUS", state, false)];
        // A default CreatedAt means the creation time is unknown, so that fact is left out.
        // UPDATED is always shown.
        if (item.CreatedAt != default) facts.Add(new InboxFact("CREATED", InboxFormat.Ago(item.CreatedAt), false));
        facts.Add(new InboxFact("UPDATED", InboxFormat.Ago(item.UpdatedAt), false));
        return facts;
    }

    internal static InboxRowViewModel FromAgent(AgentInboxSession s)
    {
        // A settled agent's latest message is the row: the question it asks,
        // or the summary of what it did.
        var waiting = s.State == AgentRowState.Waiting;
        var failed = s.State == AgentRowState.Failed;
        // Any state other than Waiting or Failed, Finished included, becomes a finished row.
        var kind = waiting ? InboxRowKind.AgentWaiting
            : failed ? InboxRowKind.AgentFailed
            : InboxRowKind.AgentFinished;
        var title = AgentTitle(s.Message, s.State);
        var description = waiting
            ? string.IsNullOrWhiteSpace(s.Message)
                ? $"{s.AgentName} is waiting for your input in {s.Context}."
                : $"{s.AgentName} in {s.Context}: {s.Message}"
            : failed
                ? string.IsNullOrWhiteSpace(s.Message)
                    ? $"{s.AgentName} stopped with an error in {s.Context}."
                    : $"{s.AgentName} stopped with an error in {s.Context}: {s.Message}"
                : string.IsNullOrWhiteSpace(s.Message)
                    ? $"{s.AgentName} finished its turn in {s.Context}. Review the changes."
                    : $"{s.AgentName} finished in {s.Context}: {s.Message}";
        // Agent rows use the time the agent entered its current state for both the event and
        // discovery times, so the row's "new since" moves whenever the state changes.
        return new InboxRowViewModel
        {
            Kind = kind,
            Category = InboxCategory.Ai,
            Title = title,
            EventAt = s.StateSince,
            DiscoveredAt = s.StateSince,
            Source = s.AgentName,
            Context = s.Context,
            RepositoryName = s.RepositoryName ?? string.Empty,
            EntityId = s.EventId,
            AgentKey = s.Key,
            ActivatePath = s.ActivatePath,
            HarnessKind = s.HarnessKind,
            Description = description,
            MetaMono = s.WorkspaceName ?? s.Context,
            EventCount = 0,
            TimeLabel = InboxFormat.Short(s.StateSince),
            NewSince = s.StateSince,
            IsUnread = s.IsUnread,
            DetailFactory = row => AgentDetail(row, s.AgentName, s.RepositoryName,
                s.WorkspaceName ?? s.Context, s.SourceIssueUrl, s.SourceIssueTitle, s.ActivatePath,
                string.IsNullOrWhiteSpace(s.Message) ? description : s.Message.Trim(),
                AgentChip(s.State),
                waiting ? "Review plan" : failed ? "Open workspace" : "Review changes",
                archived: false, harnessKind: s.HarnessKind)
        };
    }

    /// <summary>
    /// The row an archived notification opens as: the saved snapshot.
    /// Archived rows are always read.
    /// </summary>
    public static InboxRowViewModel FromArchivedAgent(ArchivedAgentNotification item) => new()
    {
        Kind = item.Failed ? InboxRowKind.AgentFailed : InboxRowKind.AgentFinished,
        Category = InboxCategory.Ai,
        Title = item.Title,
        EventAt = item.ArchivedAt,
        DiscoveredAt = item.ArchivedAt,
        Source = item.AgentName,
        Context = item.Context,
        EntityId = item.Id,
        AgentKey = item.SessionKey,
        ActivatePath = item.WorkspacePath,
        Description = item.Description,
        IsArchived = true,
        MetaMono = item.Context,
        EventCount = 0,
        TimeLabel = InboxFormat.Short(item.ArchivedAt),
        NewSince = item.ArchivedAt,
        IsUnread = false,
        DetailFactory = row => AgentDetail(row, item.AgentName, null, item.Context, null, null,
            item.WorkspacePath, item.Description, AgentChip(item.Failed ? AgentRowState.Failed : AgentRowState.Done),
            "Open workspace", archived: true)
    };

    /// <summary>
    /// These chip texts match the blank-message headlines in AgentTitle for the waiting and failed
    /// states.
    /// </summary>
    private static string AgentChip(AgentRowState state) => state switch
    {
        AgentRowState.Waiting => "Waiting for your input",
        AgentRowState.Failed => "Stopped with an error",
        _ => "Agent finished · ready to review"
    };

    // The first line of the agent's last message, trimmed to the headline
    // width, or a stand-in per state when the agent had nothing to say. An
    // empty title would collapse the row.
    private static string AgentTitle(string? message, AgentRowState state)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return state switch
            {
                AgentRowState.Waiting => "Waiting for your input",
                AgentRowState.Failed => "Stopped with an error",
                _ => "Ready for review"
            };
        }

        // The message is trimmed on both ends before the first line is taken, so leading blank
        // lines do not produce an empty headline.
        var line = message.AsSpan().Trim();
        // Only the first line is kept. Both '\r' and '\n' count as breaks, so CRLF and LF messages
        // cut at the same place.
        var cut = line.IndexOfAny('\r', '\n');
        if (cut >= 0) line = line[..cut].TrimEnd();
        // Lines over the cap are cut one short and given an ellipsis, so the result is never
        // longer than the cap. A 200-character line becomes 119 characters plus "…", 120 in all.
        return line.Length <= MaxAgentTitleLength
            ? line.ToString()
            : line[..(MaxAgentTitleLength - 1)].ToString() + "…";
    }

    private static AgentDetailViewModel AgentDetail(InboxRowViewModel row, string agentName, string? repositoryName,
        string workspaceName, string? sourceIssueUrl, string? sourceIssueTitle, string? activatePath, string message,
        string chip, string primaryLabel, bool archived, string? harnessKind = null)
    {
        // A ticket counts as linked only when its URL is not blank. The ticket number and source
        // are derived only in that case.
        var hasTask = !string.IsNullOrWhiteSpace(sourceIssueUrl);
        return new AgentDetailViewModel
        {
            HarnessKind = harnessKind,
            Chip = chip,
            ChipTone = row.Tone,
            TimeAgo = InboxFormat.Ago(row.EventAt),
            Source = agentName,
            RepositoryName = repositoryName ?? string.Empty,
            RefContext = workspaceName,
            Title = row.Title,
            Primary = InboxPrimaryAction.OpenWorkspace,
            PrimaryLabel = primaryLabel,
            ShowRestore = false,
            HasTask = hasTask,
            TaskRepository = repositoryName ?? string.Empty,
            TaskNumber = hasTask ? TaskRefLabel(sourceIssueUrl!, sourceIssueTitle) : string.Empty,
            TaskUrl = sourceIssueUrl ?? string.Empty,
            TaskSource = hasTask ? SourceOfUrl(sourceIssueUrl!) : string.Empty,
            Message = message,
            WorkspaceLabel = string.IsNullOrEmpty(repositoryName) ? workspaceName : $"{repositoryName} · {workspaceName}",
            ActivatePath = activatePath
        };
    }

    /// <summary>
    /// The "#123" label for the linked ticket, read off its URL; the title,
    /// or else the URL's last segment, when that segment isn't a number.
    /// </summary>
    private static string TaskRefLabel(string url, string? title)
    {
        // A trailing slash is removed first, so ".../issues/42/" still ends in "42" and gives
        // "#42".
        var trimmed = url.TrimEnd('/');
        // A URL with no '/' gives LastIndexOf of -1, and the slice then starts at 0, taking the
        // whole string.
        var last = trimmed[(trimmed.LastIndexOf('/') + 1)..];
        // Only a segment that parses as an int becomes "#n". Otherwise the title is preferred, and
        // the bare segment is used only when the title is blank.
        if (int.TryParse(last, out var number)) return $"#{number}";
        return string.IsNullOrWhiteSpace(title) ? last : title;
    }

    /// <summary>
    /// Provider name for a ticket URL, for the task row's source line; empty
    /// when the host isn't one we know.
    /// </summary>
    private static string SourceOfUrl(string url)
    {
        // Checks run in order and the first match wins. Any URL containing "/browse/" is labelled
        // Jira unless an earlier host test matched it first.
        if (url.Contains("github.com", StringComparison.OrdinalIgnoreCase)) return "GitHub";
        // This matches "gitlab" anywhere in the URL, not only in the host, so self-hosted GitLab
        // hosts that contain the word are caught.
        if (url.Contains("gitlab", StringComparison.OrdinalIgnoreCase)) return "GitLab";
        if (url.Contains("atlassian.net", StringComparison.OrdinalIgnoreCase)
            || url.Contains("/browse/", StringComparison.OrdinalIgnoreCase)) return "Jira";
        if (url.Contains("dev.azure.com", StringComparison.OrdinalIgnoreCase)
            || url.Contains("visualstudio.com", StringComparison.OrdinalIgnoreCase)) return "Azure DevOps";
        if (url.Contains("linear.app", StringComparison.OrdinalIgnoreCase)) return "Linear";
        if (url.Contains("youtrack", StringComparison.OrdinalIgnoreCase)) return "YouTrack";
        return string.Empty;
    }

    /// <summary>
    /// Providers without a name here fall back to the enum member's name.
    /// </summary>
    public static string ProviderLabel(ProviderKind kind) => kind switch
    {
        ProviderKind.GitHub => "GitHub",
        ProviderKind.GitLab => "GitLab",
        ProviderKind.AzureDevOps => "Azure DevOps",
        ProviderKind.Jira => "Jira",
        ProviderKind.Linear => "Linear",
        ProviderKind.YouTrack => "YouTrack",
        _ => kind.ToString()
    };

    // The draft markers a GitLab title may wear; the loop in DisplayTitleFor
    // keeps stripping until none matches.
    private static readonly string[] GitLabDraftPrefixes = ["Draft:", "[Draft]", "(Draft)", "WIP:"];
}
