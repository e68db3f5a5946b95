using Avalonia.Input;
using Avalonia.Platform.Storage;

namespace Zensavex.App.Views;

/// <summary>
/// Pure extraction of the navigable paths from a drag/paste payload — the seam that lets
/// the file list accept a folder (and the chat composer accept files) without putting the
/// `Avalonia.Input.DataTransfer` surface in the unit tests. Items without a local path
/// are skipped.
/// </summary>
internal static class DropPayload
{
    internal static IReadOnlyList<string> ExtractLocalPaths(IDataTransfer? data) =>
        LocalPathsOf(data?.TryGetFiles());

    internal static IReadOnlyList<string> LocalPathsOf(IEnumerable<IStorageItem>? files)
    {
        // A missing payload yields an empty list rather than null, so callers can iterate without
        // checks.
        if (files is null) return [];
        var paths = new List<string>();
        foreach (var file in files)
        {
            // A null or empty path means no local file, so the item is dropped and order of the
            // rest is kept.
            var path = file.TryGetLocalPath();
            if (!string.IsNullOrEmpty(path)) paths.Add(path);
        }
        return paths;
    }

    /// <summary>
    /// The composer's clipboard lanes, pure so the chat paste path is unit-testable.
    /// Files always route through the attachment pipeline (never as text). A bitmap is an
    /// attachment only when nothing text-wins exists — Avalonia synthesizes a bitmap from
    /// clipboard text on Linux/Windows, which would otherwise swallow the user's text into
    /// a PNG. Text forwards; no files, no bitmap and no text is Nothing.
    /// </summary>
    internal static PasteRoute ClassifyPaste(int fileCount, bool hasBitmap, string? text)
    {
        // Files take priority over any bitmap or text on the same clipboard.
        if (fileCount > 0) return PasteRoute.AttachFiles;
        // Whitespace-only text still lets the bitmap win, since it carries nothing to forward; any
        // visible text beats the bitmap.
        if (hasBitmap && string.IsNullOrWhiteSpace(text)) return PasteRoute.AttachBitmap;
        // Whitespace-only text with no bitmap still forwards, because only null or empty counts as
        // no text here.
        if (!string.IsNullOrEmpty(text)) return PasteRoute.ForwardText;
        return PasteRoute.Nothing;
    }

    internal enum PasteRoute { Nothing, AttachFiles, AttachBitmap, ForwardText }
}
