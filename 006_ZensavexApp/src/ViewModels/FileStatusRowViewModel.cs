using System.IO;
using Avalonia;
using Avalonia.Media;
using Zensavex.Application.Dto;
using Zensavex.Domain.Dto;
using CommunityToolkit.Mvvm.ComponentModel;
using Lucide.Avalonia;

namespace Zensavex.App.ViewModels;

/// <summary>
/// ViewModel for a single file row in the source control sidebar.
/// </summary>
public partial class FileStatusRowViewModel : ObservableObject
{
    public string Path { get; }

    /// <summary>
    /// Original path from before a rename/copy, or null otherwise. Callers that
    /// read this file's history (gutter, diff, AI actions) should use
    /// <see cref="HistoryPath"/> so those queries follow the file across the
    /// rename instead of treating it as a brand-new file.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HistoryPath))]
    private string? originalPath;

    /// <summary>
    /// The pre-rename/copy path when there is one, otherwise the current path.
    /// </summary>
    public string HistoryPath => OriginalPath ?? Path;

    /// <summary>
    /// The path portion of the row subtitle. For a rename or copy this shows
    /// <c>old → new</c> instead of just the new path (the section header already
    /// names the folder), so the reason a file appears in this group is visible.
    /// </summary>
    [ObservableProperty]
    private string displayPath = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StagingState))]
    [NotifyPropertyChangedFor(nameof(EffectiveStagingState))]
    private bool isStaged;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StagingState))]
    [NotifyPropertyChangedFor(nameof(EffectiveStagingState))]
    private bool hasUnstagedChanges;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StagingState))]
    [NotifyPropertyChangedFor(nameof(EffectiveStagingState))]
    private bool isUntracked;

    [ObservableProperty]
    private bool isUnmerged;

    [ObservableProperty]
    private Zensavex.Domain.Dto.FileStatusCode indexStatusKind;

    [ObservableProperty]
    private Zensavex.Domain.Dto.FileStatusCode worktreeStatusKind;

    [ObservableProperty]
    private string statusGlyph = string.Empty;

    [ObservableProperty]
    private IBrush statusBrush = new SolidColorBrush(Color.Parse("#586069"));

    /// <summary>
    /// True when this file is tracked by Git LFS (a big binary the repository
    /// keeps as a pointer rather than the bytes themselves).
    /// </summary>
    [ObservableProperty]
    private bool isLfs;

    /// <summary>
    /// The optimistic state to show while a stage/unstage is in flight; null when
    /// there is no in-flight toggle. Checking the checkbox fires
    /// <c>CheckedCommand</c>, but the actual <c>Stage</c>/<c>Unstage</c> call runs
    /// on a background task and only lands its <c>StatusChanged</c> a moment later
    /// -- this holds the checkbox where the click put it across that window (so it
    /// doesn't flicker back to the pre-toggle state) and lines it up with the total
    /// the <c>VisibleChangesSummary</c> computes the same way. Cleared, falling
    /// back to the real <c>StagingState</c>, once the status catches up.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveStagingState))]
    private bool? pendingStagingState;

    public FileStatusRowViewModel(WorktreeFileStatusItem item)
    {
        Path = item.Path;
        // Path is assigned once here and never changes, so Update can refresh everything except
        // the row's identity; a row for a different path needs a new instance.
        Update(item);
    }

    public void Update(WorktreeFileStatusItem item)
    {
        OriginalPath = item.OriginalPath;
        IsStaged = item.IsStaged;
        HasUnstagedChanges = item.HasUnstagedChanges;
        IsUntracked = item.IsUntracked;
        IsUnmerged = item.IsUnmerged;
        DisplayPath = FormatDisplayPath(item);
        IndexStatusKind = item.IndexStatus;
        WorktreeStatusKind = item.WorktreeStatus;
        (StatusGlyph, StatusBrush) = ResolvePrimaryStatus();
    }

    /// <summary>
    /// Single-letter glyph + color describing the most recent change, used as the
    /// colored badge on the right of each row.
    /// </summary>
    private (string Glyph, IBrush Brush) ResolvePrimaryStatus()
    {
        // A conflicted file shows no glyph and a neutral badge even though ResolveGlyph maps
        // Unmerged to the conflict brush; this check runs before any status code is read.
        if (IsUnmerged)
        {
            // Badge brushes are resolved once per Update, so a theme switch is only picked up the
            // next time the status is refreshed.
            return (string.Empty, LookupBrush("BadgeNeutralBrush"));
        }

        if (IsUntracked)
        {
            return ("＋", LookupBrush("BadgeAddedBrush"));
        }

        // The index status wins over the worktree status, so a file staged as Added and then
        // edited in the worktree still shows the added badge.
        FileStatusCode status = IndexStatusKind != FileStatusCode.Unmodified
            ? IndexStatusKind
            : WorktreeStatusKind;

        return ResolveGlyph(status);
    }

    /// <summary>
    /// Path to ignore when adding to .gitignore by exact path. Always uses
    /// repo-relative forward-slash style, which matches .gitignore semantics.
    /// </summary>
    public string? GitignoreFileLine => Path;

    /// <summary>
    /// Path to ignore by extension wildcard, e.g. <c>*.md</c>. Null when the
    /// file has no extension (e.g. <c>Makefile</c>).
    /// </summary>
    public string? GitignoreExtLine
    {
        get
        {
            string ext = System.IO.Path.GetExtension(Path);
            // GetExtension keeps the leading dot, so "docs/readme.md" yields "*.md"; a dotfile
            // such as ".gitignore" counts as all extension and yields "*.gitignore".
            return string.IsNullOrEmpty(ext) ? null : $"*{ext}";
        }
    }

    /// <summary>
    /// Path to ignore by folder, e.g. <c>src/</c>. Null when the file is at the
    /// repository root.
    /// </summary>
    public string? GitignoreFolderLine
    {
        get
        {
            string? dir = System.IO.Path.GetDirectoryName(Path);
            if (string.IsNullOrEmpty(dir))
            {
                return null;
            }
            // GetDirectoryName returns OS separators on Windows, so "src/app/x.cs" comes back as
            // "src\app" and is turned back into "src/app/" for the ignore file.
            string normalized = dir.Replace('\\', '/');
            return $"{normalized}/";
        }
    }

    /// <summary>
    /// Builds the subtitle path text. For a rename or copy this leads with the
    /// pre-move location (<c>old → new</c>) rather than just the new path -- the
    /// folder the file currently lives in is already the section header, so
    /// restating it here would be redundant and talking about the destination
    /// folder wouldn't explain why the row is even in this group.
    /// </summary>
    public static string FormatDisplayPath(WorktreeFileStatusItem item)
    {
        // A rename from "a.txt" to "b.txt" renders as "a.txt → b.txt"; without an original path
        // only the current path is shown.
        return item.OriginalPath is null
            ? item.Path
            : $"{item.OriginalPath} → {item.Path}";
    }

    /// <summary>
    /// Whether the file is currently shown in the staged section. Null means a
    /// tristate row (modified both staged and unstaged); true/false drive the
    /// checkbox's IsChecked directly. Untracked files are always unstaged.
    /// </summary>
    public bool? StagingState => IsUntracked
        ? false
        : (IsStaged && HasUnstagedChanges ? null : IsStaged);

    /// <summary>
    /// What the checkbox should actually show right now: the in-flight optimistic
    /// state while a toggle is still settling (<see cref="PendingStagingState"/>),
    /// otherwise the real <see cref="StagingState"/>. Kept separate from
    /// <c>StagingState</c> so every caller that needs the real committed state
    /// stays unaffected by the optimistic checkbox.
    /// </summary>
    public bool? EffectiveStagingState => PendingStagingState ?? StagingState;

    private static (string Glyph, IBrush Brush) ResolveGlyph(Zensavex.Domain.Dto.FileStatusCode status) => status switch
    {
        FileStatusCode.Modified => ("●", LookupBrush("BadgeModifiedBrush")),
        FileStatusCode.Added => ("＋", LookupBrush("BadgeAddedBrush")),
        FileStatusCode.Untracked => ("＋", LookupBrush("BadgeAddedBrush")),
        FileStatusCode.Deleted => ("−", LookupBrush("BadgeRemovedBrush")),
        FileStatusCode.Renamed => ("→", LookupBrush("BadgeRenamedBrush")),
        FileStatusCode.Copied => ("⎘", LookupBrush("BadgeRenamedBrush")),
        FileStatusCode.Unmerged => (string.Empty, LookupBrush("BadgeConflictBrush")),
        _ => (string.Empty, LookupBrush("BadgeNeutralBrush")),
    };

    private static IBrush LookupBrush(string key)
    {
        Avalonia.Application? app = Avalonia.Application.Current;
        object? resource = null;
        app?.TryGetResource(key, app.ActualThemeVariant, out resource);
        // When there is no running application or the theme lacks the key, the badge falls back to
        // the same grey as the field initializer rather than throwing.
        return resource as IBrush ?? new SolidColorBrush(Color.Parse("#586069"));
    }
}
