/*
 * Presents one FolderChange as a list row, deriving its icon, labels, conflict badge and selection
 * rules from that record. The generated Change property is the only source for all of them: Update
 * swaps in a new record, which raises notifications for every derived property, then drops the
 * checked and force-overwrite flags when the new record no longer allows them. The two flags keep
 * each other consistent, so a forced row is always checked.
 */
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using Lucide.Avalonia;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One link↔real-folder difference.
/// </summary>
public sealed partial class LooseFileRowViewModel : ObservableObject
{
    /// <summary>
    /// Any property derived from Change must be added to this list, or bound views will keep
    /// showing the old value after Update.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RelativePath), nameof(OriginalPath), nameof(Kind), nameof(KindGlyph),
        nameof(KindText), nameof(KindBadge), nameof(DisplayPath), nameof(ConflictText),
        nameof(ConflictTooltip), nameof(ConflictTone), nameof(HasConflictBadge), nameof(IsSelectable),
        nameof(CanSelect), nameof(CanForce), nameof(UnsupportedReason), nameof(IsApplied))]
    private FolderChange change;

    private bool _isChecked;
    private bool _forceOverwrite;

    public LooseFileRowViewModel(FolderChange change)
    {
        this.change = change;
    }

    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            // A request to check a row that cannot be selected is stored as false. Unchecking also
            // clears force, so a forced row can never be unchecked.
            if (!SetProperty(ref _isChecked, value && CanSelect))
                return;
            if (!_isChecked)
                ForceOverwrite = false;
        }
    }

    public bool ForceOverwrite
    {
        get => _forceOverwrite;
        set
        {
            // Force needs both an open conflict and a selectable row. Turning it on checks the
            // row. The IsChecked and ForceOverwrite setters call each other, and the calls stop
            // because SetProperty returns false once a value is unchanged.
            if (!SetProperty(ref _forceOverwrite, value && CanForce && CanSelect))
                return;
            if (_forceOverwrite)
                IsChecked = true;
        }
    }

    public FolderChangeKey Key => Change.Key;
    public string RelativePath => Change.RelativePath;
    /// <summary>
    /// Only renames carry an original path, so DisplayPath shows a single path for every other
    /// kind.
    /// </summary>
    public string? OriginalPath => Change.Kind == FolderChangeKind.Rename ? Change.OriginalRelativePath : null;
    public FolderChangeKind Kind => Change.Kind;
    /// <summary>
    /// For example, a rename of "a.txt" to "b.txt" shows as "a.txt → b.txt".
    /// </summary>
    public string DisplayPath => OriginalPath is { Length: > 0 } original ? $"{original} → {RelativePath}" : RelativePath;

    public LucideIconKind KindGlyph => Change.Kind switch
    {
        FolderChangeKind.Add => LucideIconKind.Plus,
        FolderChangeKind.Delete => LucideIconKind.Trash2,
        FolderChangeKind.Rename => LucideIconKind.ArrowRight,
        FolderChangeKind.TypeChange when Change.NewType == FolderObjectType.File => LucideIconKind.FileText,
        FolderChangeKind.TypeChange => LucideIconKind.FolderX,
        _ => LucideIconKind.Pencil
    };

    public string KindText => Change.Kind switch
    {
        FolderChangeKind.Add => "Added",
        FolderChangeKind.Delete => "Deleted",
        FolderChangeKind.Rename => Change.IsCaseOnlyRename ? "Renamed (case only)" : "Renamed",
        FolderChangeKind.TypeChange => "Type changed",
        _ => "Modified"
    };

    public string KindBadge => Change.Kind switch
    {
        FolderChangeKind.Add => "A",
        FolderChangeKind.Delete => "D",
        FolderChangeKind.Rename => "R",
        FolderChangeKind.TypeChange => "T",
        _ => "M"
    };

    public string? ConflictText => Change.Conflict switch
    {
        FolderChangeConflict.Conflict => "Changed in your folder",
        FolderChangeConflict.Blocked => "Can't be applied",
        FolderChangeConflict.AlreadyApplied => "Already applied",
        FolderChangeConflict.NoLongerChanged => "No longer changed",
        _ => null
    };

    /// <summary>
    /// A conflict reason, when present, replaces the unsupported reason in the tooltip.
    /// </summary>
    public string? ConflictTooltip => Change.ConflictReason ?? Change.UnsupportedReason;

    public NavTone ConflictTone => Change.Conflict switch
    {
        FolderChangeConflict.Conflict => NavTone.Amber,
        FolderChangeConflict.Blocked => NavTone.Red,
        FolderChangeConflict.AlreadyApplied => NavTone.Green,
        _ => NavTone.Muted
    };

    public bool HasConflictBadge => ConflictText != null;
    /// <summary>
    /// A blocked change is never selectable, even if the record says it is.
    /// </summary>
    public bool IsSelectable => Change.IsSelectable && Change.Conflict != FolderChangeConflict.Blocked;
    public bool IsApplied => Change.Apply == FolderChangeApplyState.Applied;
    public bool CanSelect => IsSelectable && !IsApplied;
    public bool CanForce => Change.CanForce && Change.Conflict == FolderChangeConflict.Conflict;
    public string? UnsupportedReason => Change.UnsupportedReason;

    /// <summary>
    /// Returns true when the record was replaced, or false when it equals the current one.
    /// </summary>
    internal bool Update(FolderChange next)
    {
        if (Equals(Change, next))
            return false;
        // A new conflict state or reason clears force, so an earlier override is not carried over
        // to a conflict the user has not seen.
        var conflictInputsChanged = next.Conflict != Change.Conflict ||
                                    !string.Equals(next.ConflictReason, Change.ConflictReason, StringComparison.Ordinal);
        Change = next;
        if (conflictInputsChanged || !CanForce)
            ForceOverwrite = false;
        if (!CanSelect)
            IsChecked = false;
        return true;
    }
}
