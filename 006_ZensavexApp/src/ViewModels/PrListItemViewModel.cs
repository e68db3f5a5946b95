/*
 * Wraps one pull request list item for display as a row, exposing formatted text from the item and
 * a rolled-up checks state. Checks arrive after construction through ApplyChecks, which marks the
 * row loaded and stores the result of the static Aggregate. The generated ChecksStatus setter then
 * raises change notifications for the glyph, color key, tooltip and HasChecks, so bound views
 * refresh.
 */
using Zensavex.Application.Dto;
using Zensavex.Domain.Dto;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

public partial class PrListItemViewModel : ObservableObject
{
    /// <summary>
    /// Each NotifyPropertyChangedFor re-raises a computed property when ChecksStatus changes; a new
    /// property derived from it needs its own attribute or the view keeps showing its old value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ChecksGlyph))]
    [NotifyPropertyChangedFor(nameof(ChecksColorKey))]
    [NotifyPropertyChangedFor(nameof(HasChecks))]
    [NotifyPropertyChangedFor(nameof(ChecksTooltip))]
    private PrChecksAggregate checksStatus;

    public PullRequestListItem Item { get; }

    public bool ChecksLoaded
    {
        get;
        private set;
    }

    public PrListItemViewModel(PullRequestListItem item)
    {
        Item = item;
    }

    public string DisplayNumber => "#" + Item.ExternalId;
    public string Title => Item.Title;
    public string BranchFlow => $"{Item.SourceBranch} → {Item.TargetBranch}";

    /// <summary>
    /// An empty SHA shows as an empty string.
    /// </summary>
    public string ShortSha => Item.SourceSha.IsEmpty ? string.Empty : Item.SourceSha.Short;

    /// <summary>
    /// States not listed fall back to the enum name in lower case.
    /// </summary>
    public string StateBadge => Item.State switch
    {
        Domain.Enums.PullRequestState.Open   => "open",
        Domain.Enums.PullRequestState.Draft  => "draft",
        Domain.Enums.PullRequestState.Merged => "merged",
        Domain.Enums.PullRequestState.Closed => "closed",
        _ => Item.State.ToString().ToLowerInvariant(),
    };

    public string LastSyncedDisplay => $"synced {Item.LastSyncedAt:yyyy-MM-dd HH:mm}";

    public string ExternalUrl => Item.ExternalUrl;

    public bool HasChecks => ChecksStatus != PrChecksAggregate.None;

    public string ChecksGlyph => PrChecksPresentation.GlyphFor(ChecksStatus);
    public string ChecksColorKey => PrChecksPresentation.ColorKeyFor(ChecksStatus);
    public string ChecksTooltip => PrChecksPresentation.SummaryFor(ChecksStatus);

    /// <summary>
    /// Apply hydrated checks to this row and flip <see cref="ChecksLoaded"/>.
    /// </summary>
    public void ApplyChecks(IReadOnlyList<PrCheck> checks)
    {
        // ChecksLoaded becomes true even for an empty list, whose status is None, and it raises no
        // change notification of its own.
        ChecksLoaded = true;
        ChecksStatus = Aggregate(checks);
    }

    /// <summary>
    /// Roll up the per-check rows into a single state for the row's dot. Failure wins
    /// immediately, then pending, then success. Other states don't move the dial.
    /// </summary>
    public static PrChecksAggregate Aggregate(IReadOnlyList<PrCheck>? checks)
    {
        // Example: Success then Pending yields Pending; Success alone yields Success; a list
        // holding only other states yields None, the same as an empty list.
        if (checks is null || checks.Count == 0) return PrChecksAggregate.None;

        var hasPending = false;
        var hasRelevant = false;
        foreach (var check in checks)
        {
            switch (check.State)
            {
                case Domain.Enums.PrCheckState.Failure:
                case Domain.Enums.PrCheckState.Error:
                    return PrChecksAggregate.Failure;
                case Domain.Enums.PrCheckState.Pending:
                    hasPending = true;
                    hasRelevant = true;
                    break;
                case Domain.Enums.PrCheckState.Success:
                    hasRelevant = true;
                    break;
                // Other states don't move the rollup on their own.
            }
        }
        if (hasPending) return PrChecksAggregate.Pending;
        return hasRelevant ? PrChecksAggregate.Success : PrChecksAggregate.None;
    }
}
