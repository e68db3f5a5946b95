using System.Collections.Generic;
using Avalonia.Media;
using Zensavex.App.Services;
using Zensavex.Application.Dto;
using Lucide.Avalonia;

namespace Zensavex.App.ViewModels;

// The per-kind detail shapes the Inbox canvas renders, each carrying the source item and
// everything its viewer needs so the section itself stays binding-only.
public abstract class InboxDetailViewModel
{
    public required string Chip { get; init; }

    public required NavTone ChipTone { get; init; }

    public required string TimeAgo { get; init; }

    public required string Source { get; init; }

    public required string RepositoryName { get; init; }

    public string? RefLabel { get; init; }

    public string? RefUrl { get; init; }

    public string? RefContext { get; init; }

    public string? BranchLine { get; init; }

    public required string Title { get; init; }

    public required InboxPrimaryAction Primary { get; init; }

    public required string PrimaryLabel { get; init; }

    public string? PrimaryUrl { get; init; }

    public bool ShowRestore { get; init; }

    // The brand glyph shown next to the Source label.
    public virtual Geometry? SourceIcon => ProviderIcons.BrandFor(Source);

    /// <summary>
    /// An empty string counts as absent, so the ref row hides when RefLabel is null or "".
    /// </summary>
    public bool HasRef => !string.IsNullOrEmpty(RefLabel);

    public bool HasRefContext => !string.IsNullOrEmpty(RefContext);

    public bool HasBranchLine => !string.IsNullOrEmpty(BranchLine);
}

/// <summary>
/// Mono defaults to false. Set it for text that should render in a monospaced face.
/// </summary>
public sealed record InboxPill(LucideIconKind Icon, string Text, NavTone Tone, bool Mono = false);

// A comment as the pull-request canvas renders it: an initial avatar, the author line, the
// optional resolved/anchor labels, and the comment body.
public sealed record InboxCommentCard(
    string Initial,
    string Author,
    string TimeShort,
    string? Anchor,
    string Body,
    bool Highlighted,
    bool IsResolved = false)
{
    public bool HasAnchor => !string.IsNullOrEmpty(Anchor);

    // The resolved chip tone.
    public NavTone ResolvedTone => NavTone.Green;
}

public sealed class PrDetailViewModel : InboxDetailViewModel
{
    public required IReadOnlyList<InboxPill> Pills { get; init; }

    public string? BodyMarkdown { get; init; }

    /// <summary>
    /// This uses whitespace rather than empty, so a body made only of blank lines hides the
    /// section.
    /// </summary>
    public bool ShowBody => !string.IsNullOrWhiteSpace(BodyMarkdown);

    public required IReadOnlyList<InboxCommentCard> Comments { get; init; }

    // True when the source item carries a comment thread.
    public bool ShowComments { get; init; }

    public string ViewAllLabel { get; init; } = string.Empty;

    public bool HasPills => Pills.Count > 0;
}

public sealed class CheckDetailViewModel : InboxDetailViewModel
{
    public required IReadOnlyList<InboxPill> Pills { get; init; }

    public required IReadOnlyList<InboxCheckCard> Checks { get; init; }

    public bool HasPills => Pills.Count > 0;
}

public sealed class AgentDetailViewModel : InboxDetailViewModel
{
    /// <summary>
    /// When this is false, the Task* strings keep their empty defaults and should not be shown.
    /// </summary>
    public bool HasTask { get; init; }

    public string TaskRepository { get; init; } = string.Empty;

    public string TaskNumber { get; init; } = string.Empty;

    public string TaskUrl { get; init; } = string.Empty;

    public string TaskSource { get; init; } = string.Empty;

    public required string Message { get; init; }

    public required string WorkspaceLabel { get; init; }

    public required string ActivatePath { get; init; }

    // The kind of agent harness that created this item; null when the item has no
    // recognized harness link.
    public string? HarnessKind { get; init; }

    // Falls back to the harness brand when the source has no glyph.
    public override Geometry? SourceIcon => base.SourceIcon ?? HarnessIcons.BrandFor(HarnessKind);

    // The brand glyph of the store provider the task came from, for the task foot's trailing icon.
    public Geometry TaskIcon => ProviderIcons.BrandFor(TaskSource);
}

public sealed class TaskDetailViewModel : InboxDetailViewModel
{
    public required IReadOnlyList<InboxFact> Facts { get; init; }

    public string? DescriptionMarkdown { get; init; }

    // Uploaded task images; the attachments card hides when there are none.
    public IReadOnlyList<TaskImageItem>? Images { get; init; }

    /// <summary>
    /// Both a null list and an empty list hide the attachments card.
    /// </summary>
    public bool HasImages => Images is { Count: > 0 };
}
