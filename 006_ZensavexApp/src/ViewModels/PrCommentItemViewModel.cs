using Zensavex.Application.Dto;
using Zensavex.Domain.Enums;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

/// <summary>
/// View-ready projection of one <see cref="PullRequestCommentListItem"/> for the comments pane.
/// Exposes pre-resolved strings — author display name, local timestamp, kind badge,
/// file-line location — rather than the raw DTO (FORGE ADR-008: single-level paths
/// only in bindings; never leak a nested item object).
/// </summary>
public partial class PrCommentItemViewModel : ObservableObject
{
    /// <summary>Wraps a comment DTO for the comments list.</summary>
    public PrCommentItemViewModel(PullRequestCommentListItem item)
    {
        Item = item;
    }

    /// <summary>The underlying comment item (exposed for tests / parity assertions).</summary>
    public PullRequestCommentListItem Item { get; }

    /// <summary>Author login; "(unknown)" when the forge gave none (deleted account); suffixed with " (me)" when it's the authenticated user.</summary>
    public string AuthorDisplay => (string.IsNullOrWhiteSpace(Item.AuthorLogin) ? "(unknown)" : Item.AuthorLogin)
        + (Item.AuthorIsMe ? " (me)" : string.Empty);

    /// <summary>CreatedAt rendered in the user's local time, compact "yyyy-MM-dd HH:mm".</summary>
    public string TimestampDisplay => Item.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm");

    /// <summary>True when the comment is anchored to a file — <see cref="Item"/>.<see cref="PullRequestCommentListItem.FilePath"/> is non-empty (line nullable).</summary>
    public bool HasFileLine => !string.IsNullOrEmpty(Item.FilePath);

    /// <summary>"{file}:{line}" location line, or just the file when the forge gave no line (GitLab positions can be oldPath-only, line null).</summary>
    public string FileLineDisplay => Item.Line is int line
        ? $"{Item.FilePath}:{line}"
        : Item.FilePath ?? string.Empty;

    /// <summary>Short kind badge — "Review" for an inline code comment, "Issue" for the main thread, "Summary" for a review body.</summary>
    public string KindBadge => Item.Kind switch
    {
        CommentKind.Issue => "Issue",
        CommentKind.Review => "Review",
        CommentKind.ReviewSummary => "Summary",
        _ => Item.Kind.ToString()
    };

    /// <summary>"resolved" when the comment's own thread is resolved; empty otherwise — the row hides the badge rather than show a meaningless override.</summary>
    public string ResolvedBadge => Item.IsResolved ? "resolved" : string.Empty;

    /// <summary>Whether the badge is visible — a resolved comment. Read-only.</summary>
    public bool IsResolved => Item.IsResolved;

    // --- Fix-this-comment surface -------------------------------------------------

    /// <summary>
    /// True while this comment's fix-this send is in flight — drives the per-row spinner and
    /// disables Fix on THIS card only; other rows stay independently
    /// actionable.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanFix))]
    private bool isFixing;

    /// <summary>
    /// Fix is actionable: nothing is in flight for this comment and the comment is not resolved.
    /// </summary>
    public bool CanFix => !IsFixing && !Item.IsResolved;
}
