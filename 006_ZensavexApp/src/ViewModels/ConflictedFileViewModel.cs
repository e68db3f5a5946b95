using System.IO;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

public partial class ConflictedFileViewModel : ViewModelBase
{
    public ConflictedFileViewModel(ConflictedFile file)
    {
        File = file;
    }

    public ConflictedFile File { get; }

    public string Path => File.Path;

    public ConflictKind Kind => File.Kind;

    /// <summary>Short tag for the row — what kind of conflict this is.</summary>
    public string KindBadge => File.Kind switch {
        ConflictKind.ContentMerge => "merge",
        ConflictKind.AddAdd => "add/add",
        ConflictKind.DeletedByUs => "del/us",
        ConflictKind.DeletedByThem => "del/them",
        ConflictKind.Binary => "binary",
        _ => string.Empty
    };

    /// <summary>True for editable textual conflicts.</summary>
    public bool IsTextual => File.CanEdit && File.Kind is ConflictKind.ContentMerge or ConflictKind.AddAdd;

    /// <summary>Delete/modify conflicts — one side deleted the file, so there is no text to merge.</summary>
    public bool IsDeletion => File.CanEdit && File.Kind is ConflictKind.DeletedByUs or ConflictKind.DeletedByThem;

    public bool IsBinary => File.CanEdit && File.Kind == ConflictKind.Binary;

    /// <summary>True when the file cannot be edited.</summary>
    public bool IsBlocked => !File.CanEdit;

    /// <summary>Human-readable refusal shown when resolution is unavailable.</summary>
    public string BlockedReason => File.EditingBlockedReason
        ?? "This conflict cannot be edited safely. Resolve it with Git, then refresh.";

    /// <summary>Set once the file has been resolved.</summary>
    [ObservableProperty]
    private bool isResolved;
}
