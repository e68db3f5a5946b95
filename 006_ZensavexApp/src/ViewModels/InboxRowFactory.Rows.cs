/*
 * Turns an assigned-issue item or an inbox pull-request item into an InboxRowViewModel. List
 * fields are filled at once from the item, while the detail pane is built later by a DetailFactory
 * lambda that captures the item and the values worked out up front. The caller passes archived and
 * snoozed flags, and archiving also clears the unread state. The row kind feeds
 * InboxRowPresentation.For for the tone and chip label. Task details are built inline here;
 * pull-request details go through the PrDetail helper.
 */
using Zensavex.Application.Dto;
using Zensavex.Domain.Enums;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The task and pull-request rows, which the Inbox panel loads from the assigned issues and the
/// inbox pull requests (live, snoozed and archived). Written from the panel's calls and the row
/// and detail members the factory's other builders fill; the detail helpers are the factory's own.
/// </summary>
public static partial class InboxRowFactory
{
    public static InboxRowViewModel FromIssue(AssignedIssueListItem item, bool archived = false, bool snoozed = false)
    {
        // Placeholder is checked before closed, so a closed placeholder still gets the
        // TaskPlaceholder kind.
        var closed = item.State == IssueState.Closed;
        var kind = item.IsPlaceholder ? InboxRowKind.TaskPlaceholder
            : closed ? InboxRowKind.TaskClosed
            : InboxRowKind.Assigned;
        var source = ProviderLabel(item.Provider);
        // A positive number gives a label such as "#42"; a number of 0 or below falls back to the
        // external id.
        var refLabel = item.Number > 0 ? $"#{item.Number}" : item.ExternalId;
        // A non-empty tracker status name wins. Without one, the state falls back to "Closed" or
        // "Open".
        var state = item.StatusName is { Length: > 0 } status ? status : closed ? "Closed" : "Open";
        // A null body is treated as empty. This one stripped text serves as the placeholder's
        // Context, the row Description and the detail markdown.
        var description = InboxPanelViewModel.StripImages(item.Body ?? string.Empty, keepLocalFiles: true);
        // Archived rows and placeholders are never unread, and an issue with no read stamp counts
        // as unread. In the detail, closed issues and placeholders open the URL instead of
        // starting a workspace. Restore is offered only for archived issues that are still open.
        return new InboxRowViewModel
        {
            Kind = kind,
            Category = InboxCategory.Task,
            Title = item.Title,
            Url = item.ExternalUrl,
            EventAt = item.UpdatedAt,
            DiscoveredAt = item.FirstSeenAt,
            Source = source,
            Context = item.IsPlaceholder ? description : state,
            RepositoryName = item.RepositoryName,
            ExternalId = item.ExternalId,
            EntityId = item.Id,
            ParentEntityId = item.ParentId ?? Guid.Empty,
            IsPinned = item.PinnedAt is not null,
            IsPlaceholder = item.IsPlaceholder,
            IsArchived = archived,
            IsSnoozed = snoozed,
            SnoozedUntil = item.SnoozedUntil,
            Images = item.Images,
            RefLabel = refLabel,
            RefPrefix = refLabel,
            Description = description,
            MetaMono = refLabel,
            MetaReason = state,
            MetaReasonTone = InboxRowPresentation.For(kind).Tone,
            EventCount = 0,
            TimeLabel = InboxFormat.Short(item.UpdatedAt),
            NewSince = item.UpdatedAt,
            // A read stamp older than the issue's last update leaves it unread again.
            IsUnread = !archived && !item.IsPlaceholder && (item.ReadAt is not { } readAt || item.UpdatedAt > readAt),
            DetailFactory = row => new TaskDetailViewModel
            {
                Chip = InboxRowPresentation.For(kind).KindLabel,
                ChipTone = row.Tone,
                TimeAgo = InboxFormat.Ago(item.UpdatedAt),
                Source = source,
                RepositoryName = item.RepositoryName,
                RefLabel = refLabel,
                RefUrl = item.ExternalUrl,
                Title = item.Title,
                Primary = closed || item.IsPlaceholder ? InboxPrimaryAction.OpenUrl : InboxPrimaryAction.StartWorkspace,
                PrimaryLabel = closed || item.IsPlaceholder ? "Open issue" : "Start workspace",
                PrimaryUrl = item.ExternalUrl,
                ShowRestore = archived && !closed,
                Facts = TaskFacts(item, state),
                DescriptionMarkdown = description,
                Images = item.Images
            }
        };
    }

    public static InboxRowViewModel FromPr(InboxPrItem item, bool archived = false, bool snoozed = false)
    {
        // The row kind comes from the item's top event kind. Merged and Closed both count as
        // finished.
        var kind = KindFor(item.TopKind);
        var finished = item.State is PullRequestState.Merged or PullRequestState.Closed;
        var source = ProviderLabel(item.Provider);
        // ReasonFor gives the reason text and an optional login of whoever the PR is awaiting.
        // When that login is present, it replaces the PR author as the shown author.
        var (reason, awaiting) = ReasonFor(kind, item);
        var presentation = InboxRowPresentation.For(kind);
        var author = awaiting ?? item.AuthorLogin;
        // An empty or null author leaves the name and initial null; otherwise "octo" gives the
        // initial "O". Unread comes from the item but is forced off when archived. A null or empty
        // body gives an empty Description.
        return new InboxRowViewModel
        {
            Kind = kind,
            Category = InboxCategory.Pr,
            Title = DisplayTitleFor(item),
            Url = item.ExternalUrl,
            EventAt = item.LatestEventAt,
            DiscoveredAt = item.LatestEventSeenAt,
            Source = source,
            Context = $"{item.SourceBranch} → {item.TargetBranch}",
            RepositoryName = item.RepositoryName,
            ExternalId = item.ExternalId,
            EntityId = item.Id,
            IsPinned = item.PinnedAt is not null,
            IsArchived = archived,
            IsFinishedPr = finished,
            IsSnoozed = snoozed,
            SnoozedUntil = item.SnoozedUntil,
            // Only a live, open PR launches a workspace.
            PrKind = finished || archived ? null : LaunchKindFor(kind),
            RefLabel = RefLabelFor(item),
            RefPrefix = RefPrefixFor(item.Provider, item.ExternalId),
            Description = item.Facts.Body is { Length: > 0 } body
                ? InboxPanelViewModel.StripImages(body)
                : string.Empty,
            MetaMono = MetaMonoFor(kind, item),
            MetaReason = reason,
            MetaReasonTone = presentation.Tone,
            AuthorName = string.IsNullOrEmpty(author) ? null : author,
            AuthorInitial = string.IsNullOrEmpty(author) ? null : author[..1].ToUpperInvariant(),
            EventCount = item.Events.Count,
            TimeLabel = InboxFormat.Short(item.LatestEventAt),
            NewSince = item.LatestEventSeenAt,
            IsUnread = !archived && item.IsUnread,
            DetailFactory = row => PrDetail(row, item, kind, presentation, source, archived, finished)
        };
    }
}
