using Avalonia.Media;
using Zensavex.Application.Dto;
using Zensavex.Domain.Dto;
using CommunityToolkit.Mvvm.ComponentModel;
using Color = Avalonia.Media.Color;

namespace Zensavex.App.ViewModels;

public partial class FileStatusRowViewModel : ObservableObject
{
    public FileStatusRowViewModel(WorktreeFileStatusItem item)
    {
        // Path is fixed at construction; Update never changes it, so a row keeps its identity
        // across refreshes and the gitignore snippets derive from it.
        Path = item.Path;
        Update(item);
    }

    public string Path { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HistoryPath))]
    public partial string? OriginalPath { get; set; }

    /// <summary>
    /// For a renamed or copied file the history is looked up under the old path, otherwise under
    /// the current one.
    /// </summary>
    public string HistoryPath => OriginalPath ?? Path;

    /// <summary>
    /// Each of these three flags feeds the checkbox state, so a change must also re-raise
    /// StagingState and EffectiveStagingState.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StagingState), nameof(EffectiveStagingState))]
    public partial bool IsStaged { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StagingState), nameof(EffectiveStagingState))]
    public partial bool HasUnstagedChanges { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StagingState), nameof(EffectiveStagingState))]
    public partial bool IsUntracked { get; set; }

    [ObservableProperty]
    public partial bool IsUnmerged { get; set; }

    [ObservableProperty]
    public partial string DisplayPath { get; set; } = string.Empty;

    [ObservableProperty]
    public partial FileStatusCode IndexStatusKind { get; set; }

    [ObservableProperty]
    public partial FileStatusCode WorktreeStatusKind { get; set; }

    [ObservableProperty]
    public partial string StatusGlyph { get; set; } = string.Empty;

    [ObservableProperty]
    public partial IBrush StatusBrush { get; set; } = new SolidColorBrush(Color.Parse("#586069"));

    [ObservableProperty]
    public partial bool IsLfs { get; set; }

    /// <summary>
    /// Per-row working state during a batched group stage/unstage. Null is
    /// idle and the CheckBox reflects <see cref="StagingState"/>. True or
    /// false is an optimistic checkbox target while the group operation is
    /// in flight.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveStagingState))]
    public partial bool? PendingStagingState { get; set; }

    /// <summary>
    /// Three-state checkbox value: null = indeterminate (mixed state from
    /// unstaged changes on a previously-staged file), true = staged,
    /// false = unstaged. Untracked files are always unstaged for this view.
    /// </summary>
    public bool? StagingState => (IsUntracked, IsStaged, HasUnstagedChanges) switch
    {
        (false, false, _) => false,
        (false, true, false) => true,
        (false, true, true) => null,
        (true, _, _) => false,
    };

    /// <summary>
    /// Checkbox binding target: PendingStagingState wins while an operation
    /// is in flight, otherwise the observed staging state.
    /// </summary>
    public bool? EffectiveStagingState => PendingStagingState ?? StagingState;

    public void Update(WorktreeFileStatusItem item)
    {
        // OriginalPath is set before DisplayPath so HistoryPath notifications and the arrow text
        // agree after one Update.
        OriginalPath = item.OriginalPath;
        IsStaged = item.IsStaged;
        HasUnstagedChanges = item.HasUnstagedChanges;
        IsUntracked = item.IsUntracked;
        IsUnmerged = item.IsUnmerged;
        DisplayPath = FormatDisplayPath(item);
        IndexStatusKind = item.IndexStatus;
        // Both status kinds and the flags must be assigned before ResolvePrimaryStatus reads them,
        // or the glyph would reflect the previous refresh.
        WorktreeStatusKind = item.WorktreeStatus;
        (StatusGlyph, StatusBrush) = ResolvePrimaryStatus();
    }

    /// <summary>
    /// A rename from "a.txt" to "b.txt" displays as "a.txt → b.txt"; without an original path only
    /// the path is shown.
    /// </summary>
    public static string FormatDisplayPath(WorktreeFileStatusItem item)
        => item.OriginalPath is { } original
            ? original + " → " + item.Path
            : item.Path;

    private (string Glyph, IBrush Brush) ResolvePrimaryStatus()
    {
        // Unmerged wins over every other status and shows no glyph, only the neutral brush.
        if (IsUnmerged)
        {
            return (string.Empty, LookupBrush("BadgeNeutralBrush"));
        }

        if (IsUntracked)
        {
            // Untracked files are shown as new files.
            return ("＋", LookupBrush("BadgeAddedBrush"));
        }

        // Primary glyph reflects the file's effective status: the index status
        // when it is set, otherwise the worktree status.
        var status = IndexStatusKind != FileStatusCode.None ? IndexStatusKind : WorktreeStatusKind;
        // Example: index None and worktree Modified gives "●"; index Added and worktree Modified
        // gives "＋".
        return ResolveGlyph(status);
    }

    private static (string Glyph, IBrush Brush) ResolveGlyph(FileStatusCode status) => status switch
    {
        FileStatusCode.Modified => ("●", LookupBrush("BadgeModifiedBrush")),
        FileStatusCode.Added => ("＋", LookupBrush("BadgeAddedBrush")),
        FileStatusCode.Copied => ("＋", LookupBrush("BadgeAddedBrush")),
        FileStatusCode.Removed => ("−", LookupBrush("BadgeRemovedBrush")),
        FileStatusCode.Renamed => ("→", LookupBrush("BadgeRenamedBrush")),
        FileStatusCode.TypeChanged => ("⎘", LookupBrush("BadgeRenamedBrush")),
        FileStatusCode.Unmerged => (string.Empty, LookupBrush("BadgeConflictBrush")),
        _ => (string.Empty, LookupBrush("BadgeNeutralBrush"))
    };

    private static IBrush LookupBrush(string key)
    {
        var app = Avalonia.Application.Current;
        // The brush comes from the current theme variant, so rows built under one theme keep that
        // brush until the next Update.
        if (app is not null && app.TryGetResource(key, app.ActualThemeVariant, out var resource) && resource is IBrush brush)
        {
            return brush;
        }

        // Fallback when there is no running application or the key is missing or not a brush; it
        // matches the initial StatusBrush value.
        return new SolidColorBrush(Color.Parse("#586069"));
    }

    /// <summary>
    /// Single-file gitignore snippet for this row — the file path verbatim.
    /// </summary>
    public string? GitignoreFileLine => Path;

    /// <summary>
    /// Extension gitignore snippet (<c>*.ext</c>). Null when the file has no
    /// extension — there is no extension rule to suggest in that case.
    /// </summary>
    public string? GitignoreExtLine
    {
        get
        {
            // Example: "src/app.config" gives "*.config"; "Makefile" has no extension and gives
            // null.
            var extension = System.IO.Path.GetExtension(Path);
            return string.IsNullOrEmpty(extension) ? null : "*" + extension;
        }
    }

    /// <summary>
    /// Folder gitignore snippet (the directory containing this file, with
    /// forward slashes and a trailing slash). Null when the file lives at the
    /// repository root — the folder option would be meaningless in that case.
    /// </summary>
    public string? GitignoreFolderLine
    {
        get
        {
            // Example: "src/ui/view.cs" gives "src/ui/"; backslashes from GetDirectoryName on
            // Windows become forward slashes.
            var directory = System.IO.Path.GetDirectoryName(Path);
            return string.IsNullOrEmpty(directory)
                ? null
                : directory.Replace('\\', '/') + "/";
        }
    }
}
