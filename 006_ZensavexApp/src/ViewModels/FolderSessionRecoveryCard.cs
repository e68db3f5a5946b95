using System.Collections.Generic;
using Zensavex.Application.Dto.FolderSessions;
using Lucide.Avalonia;

namespace Zensavex.App.ViewModels;

/// <summary>One primary-action button on a recovery card, bound to its own command (FT-10 §4.5).</summary>
public sealed record FolderSessionRecoveryActionItem(
    FolderSessionNodeViewModel Session,
    FolderSessionRecoveryAction Action,
    string Label,
    bool IsPrimary = false,
    bool IsDestructive = false)
{
    /// <summary>
    /// Every button that is not the accent is drawn outlined, whether or not it is also marked
    /// danger-soft.
    /// </summary>
    public bool IsOutline => !IsPrimary;
}

/// <summary>
/// One recovery state card as Zensavex Terminal shows it (FT-10 §4.3). Forged once per refresh from the
/// row's recovery flags: the card section is not virtualised (one short surface per affected session),
/// so a static list reads exactly as the reactive binding it replaces.
/// </summary>
public sealed record FolderSessionRecoveryCard(
    FolderSessionRecoveryKind Kind,
    LucideIconKind Icon,
    string Title,
    string Message,
    bool IsAttention,
    IReadOnlyList<FolderSessionRecoveryActionItem> Actions)
{
    /// <summary>
    /// A null or empty message hides the message line rather than leaving an empty block.
    /// </summary>
    public bool HasMessage => !string.IsNullOrEmpty(Message);

    /// <summary>
    /// Actions must not be null; a card with no actions hides its button row.
    /// </summary>
    public bool HasActions => Actions.Count > 0;
}
