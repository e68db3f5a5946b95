using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

// The rows of the folder scan (FolderScanViewModel, shown by FolderScanPanel), written from the scan's calls and
// the panel's bindings.

/// <summary>One repository the scan found inside the folder.</summary>
public sealed class FolderScanRepositoryRowViewModel
{
    public FolderScanRepositoryRowViewModel(
        string relativePath, string headText, bool hasUncommittedChanges, string uncommittedText, string registrationText)
    {
        RelativePath = relativePath;
        HeadText = headText;
        HasUncommittedChanges = hasUncommittedChanges;
        UncommittedText = uncommittedText;
        RegistrationText = registrationText;
    }

    public string RelativePath { get; }
    public string HeadText { get; }
    public bool HasUncommittedChanges { get; }
    public string UncommittedText { get; }
    public string RegistrationText { get; }

    /// <summary>The repository's place in the folder; the folder itself reads as ".".</summary>
    public string PrimaryText => RelativePath.Length == 0 ? "." : RelativePath;

    /// <summary>The branch it is on, or the commit it is detached at.</summary>
    public string SecondaryText => HeadText;

    /// <summary>Only a repository with uncommitted changes carries a badge.</summary>
    public bool HasReason => HasUncommittedChanges;
    public string? Reason => HasUncommittedChanges ? UncommittedText : null;

    /// <summary>Whether the repository is already in Zensavex or will be added.</summary>
    public string Summary => RegistrationText;
}

/// <summary>A problem the scan reported: blocking (an error) or a warning.</summary>
public sealed class FolderScanIssueRowViewModel
{
    public FolderScanIssueRowViewModel(string relativePath, string message, bool canBeExcluded, bool isBlocking)
    {
        RelativePath = relativePath;
        Message = message;
        CanBeExcluded = canBeExcluded;
        IsBlocking = isBlocking;
    }

    public string RelativePath { get; }
    public string Message { get; }
    public bool CanBeExcluded { get; }
    public bool IsBlocking { get; }

    public string PrimaryText => RelativePath.Length == 0 ? Message : $"{RelativePath}: {Message}";
    public bool CanExclude => CanBeExcluded;
    public string ExcludeLabel => $"Exclude {RelativePath}";
}

/// <summary>
/// A folder that can be left out of the copy. Ticking or unticking it reports back to the scan, which keeps the one
/// list of exclusions and scans again.
/// </summary>
public sealed partial class FolderExclusionRowViewModel : ObservableObject
{
    private readonly Action<FolderExclusionRowViewModel> _changed;

    [ObservableProperty]
    private bool isExcluded;

    public FolderExclusionRowViewModel(
        string relativePath, string sizeText, bool isRepository, bool isExcluded, Action<FolderExclusionRowViewModel> changed)
    {
        RelativePath = relativePath;
        SizeText = sizeText;
        IsRepository = isRepository;
        // Set through the field, so the initial state is not reported as a change.
        this.isExcluded = isExcluded;
        _changed = changed;
    }

    public string RelativePath { get; }
    public string SizeText { get; }
    public bool IsRepository { get; }

    public string DisplayPath => RelativePath;
    public string Reason => SizeText;
    public bool HasReason => SizeText.Length > 0;

    partial void OnIsExcludedChanged(bool value) => _changed(this);
}
