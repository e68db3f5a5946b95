using Zensavex.Domain.Enums;

namespace Zensavex.App.Services;

/// <summary>
/// How the loose-files apply confirmation names a file's change. Its badge letters are the ones the loose files
/// list shows (LooseFileRowViewModel.KindBadge).
/// </summary>
internal static partial class LooseApplyFacts
{
    /// <summary>A (added), D (deleted), R (renamed), T (type changed), M (modified).</summary>
    public static string BadgeFor(FolderChangeKind kind) => kind switch
    {
        FolderChangeKind.Add => "A",
        FolderChangeKind.Delete => "D",
        FolderChangeKind.Rename => "R",
        FolderChangeKind.TypeChange => "T",
        _ => "M",
    };
}
