/*
 * Implements IFilePicker using Avalonia's storage provider. Each call first resolves a window: the
 * active one, or else the main window. With no classic desktop lifetime, it returns null or an
 * empty list. The open variants share OpenAsync, which sets a start folder only when the suggested
 * directory exists. Picked items are turned into local paths. Items without one give null for a
 * single pick and are left out of a multi-pick.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Zensavex.Application.Services;

namespace Zensavex.App.Services;

public class AvaloniaFilePicker : IFilePicker
{
    public async Task<string?> PickFileAsync(string title, string? suggestedDirectory = null, CancellationToken cancellationToken = default)
    {
        var result = await OpenAsync(
            title,
            suggestedDirectory,
            allowMultiple: false);

        // An empty result means the dialog was dismissed; TryGetLocalPath may also return null.
        return result.Count == 0 ? null : result[0].TryGetLocalPath();
    }

    public async Task<string?> PickFileAsync(string title, string typeName, IReadOnlyList<string> patterns, string? suggestedDirectory = null, CancellationToken cancellationToken = default)
    {
        var result = await OpenAsync(
            title,
            suggestedDirectory,
            allowMultiple: false,
            [new FilePickerFileType(typeName) { Patterns = patterns }]);

        return result.Count == 0 ? null : result[0].TryGetLocalPath();
    }

    public async Task<IReadOnlyList<string>> PickFilesAsync(string title, string? suggestedDirectory = null, CancellationToken cancellationToken = default)
    {
        var result = await OpenAsync(
            title,
            suggestedDirectory,
            allowMultiple: true);

        var paths = new List<string>(result.Count);
        foreach (var file in result)
        {
            var path = file.TryGetLocalPath();
            // Items without a local path are dropped, so the list can be shorter than the
            // selection.
            if (!string.IsNullOrEmpty(path))
                paths.Add(path);
        }

        return paths;
    }

    public async Task<string?> PickSaveFileAsync(string title, string suggestedName, CancellationToken cancellationToken = default)
    {
        var topLevel = ResolveTopLevel();
        if (topLevel is null)
        {
            return null;
        }

        // "notes.txt" gives "txt": default extension "txt" and one filter labelled "TXT" for
        // "*.txt". A name with no extension sets neither.
        var ext = Path.GetExtension(suggestedName).TrimStart('.');
        var result = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedName,
            DefaultExtension = ext.Length > 0 ? ext : null,
            ShowOverwritePrompt = true,
            FileTypeChoices = ext.Length > 0
                ? [new FilePickerFileType(ext.ToUpperInvariant()) { Patterns = [$"*.{ext}"] }]
                : null
        });

        return result?.TryGetLocalPath();
    }

    private static async Task<IReadOnlyList<IStorageFile>> OpenAsync(
        string title,
        string? suggestedDirectory,
        bool allowMultiple,
        IReadOnlyList<FilePickerFileType>? fileTypes = null)
    {
        var topLevel = ResolveTopLevel();
        if (topLevel is null)
        {
            return Array.Empty<IStorageFile>();
        }

        IStorageFolder? startLocation = null;
        // A missing or blank directory leaves the start location unset, so the dialog opens where
        // the platform chooses.
        if (!string.IsNullOrWhiteSpace(suggestedDirectory) && Directory.Exists(suggestedDirectory))
        {
            // This may return null, which also leaves the start location unset.
            startLocation = await topLevel.StorageProvider.TryGetFolderFromPathAsync(suggestedDirectory);
        }

        return await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = allowMultiple,
            SuggestedStartLocation = startLocation,
            FileTypeFilter = fileTypes
        });
    }

    /// The window the user most likely triggered the picker from (MainWindow by default).
    private static Avalonia.Controls.TopLevel? ResolveTopLevel()
    {
        if (Avalonia.Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime)
        {
            return null;
        }
        // Prefers the active window so the dialog opens over the window in use; falls back to
        // MainWindow, which may itself be null.
        return lifetime.Windows.FirstOrDefault(w => w.IsActive) ?? lifetime.MainWindow;
    }
}
