/*
 * Wraps Avalonia's storage provider in the app's file-picker interface. Each open-file method goes
 * through OpenAsync, which finds the window to anchor to, picks an optional start folder, and
 * returns the storage files the user chose. The methods then turn those files into local paths. A
 * missing window or a cancelled dialog comes back as null or an empty list. The save dialog is a
 * separate path that builds its type filter from the suggested name's extension.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Zensavex.Application.Services;

namespace Zensavex.App.Services;

/// <summary>
/// Avalonia <see cref="IFilePicker"/> — <c>IStorageProvider.OpenFilePickerAsync</c>
/// (<c>NSOpenPanel</c> / <c>IFileDialog</c> / GTK's file chooser).
/// Anchored to the focused window, falling back to <c>MainWindow</c>.
/// </summary>
public class AvaloniaFilePicker : IFilePicker
{
    public async Task<string?> PickFileAsync(
        string title,
        string? suggestedDirectory = null,
        CancellationToken cancellationToken = default)
    {
        var files = await OpenAsync(title, suggestedDirectory, allowMultiple: false);

        // The dialog allows only one file, so only the first entry matters; a chosen item with no
        // local path still yields null.
        return files.Count == 0 ? null : files[0].TryGetLocalPath();
    }

    public async Task<string?> PickFileAsync(
        string title,
        string typeName,
        IReadOnlyList<string> patterns,
        string? suggestedDirectory = null,
        CancellationToken cancellationToken = default)
    {
        // A single named filter whose patterns are passed through unchanged, so the dialog lists
        // only matching files.
        var fileTypes = new[] { new FilePickerFileType(typeName) { Patterns = patterns } };
        var files = await OpenAsync(title, suggestedDirectory, allowMultiple: false, fileTypes);

        return files.Count == 0 ? null : files[0].TryGetLocalPath();
    }

    public async Task<IReadOnlyList<string>> PickFilesAsync(
        string title,
        string? suggestedDirectory = null,
        CancellationToken cancellationToken = default)
    {
        var files = await OpenAsync(title, suggestedDirectory, allowMultiple: true);
        var paths = new List<string>(files.Count);

        foreach (var file in files)
        {
            // Items with no local path (null or empty) are dropped, so the result can be shorter
            // than the selection.
            if (file.TryGetLocalPath() is { Length: > 0 } localPath)
            {
                paths.Add(localPath);
            }
        }

        return paths;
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
            // With no desktop lifetime there is nothing to anchor a dialog to, so callers get the
            // same empty result as a cancel.
            return [];
        }

        // Resolve the suggested directory to an IStorageFolder if it exists — otherwise the
        // picker opens at its platform default.
        IStorageFolder? startLocation = null;

        // The existence check comes before asking the provider, and a null folder from the
        // provider also leaves the platform default.
        if (!string.IsNullOrWhiteSpace(suggestedDirectory) && Directory.Exists(suggestedDirectory))
        {
            startLocation = await topLevel.StorageProvider.TryGetFolderFromPathAsync(suggestedDirectory);
        }

        return await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = allowMultiple,
            SuggestedStartLocation = startLocation,
            FileTypeFilter = fileTypes,
        });
    }

    public async Task<string?> PickSaveFileAsync(
        string title,
        string suggestedName,
        CancellationToken cancellationToken = default)
    {
        var topLevel = ResolveTopLevel();

        if (topLevel is null)
        {
            return null;
        }

        // For "report.csv" this gives "csv", so the default extension is "csv" and the only filter
        // is "CSV" with "*.csv". For "notes" it is empty, and both stay null.
        var extension = Path.GetExtension(suggestedName).TrimStart('.');

        var file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedName,
            DefaultExtension = extension is { Length: > 0 } ? extension : null,
            FileTypeChoices = extension is { Length: > 0 }
                ? [new FilePickerFileType(extension.ToUpperInvariant()) { Patterns = ["*." + extension] }]
                : null,
            ShowOverwritePrompt = true,
        });

        return file?.TryGetLocalPath();
    }

    /// <summary>
    /// The window a picker should anchor to — the focused one if any, else the main window.
    /// </summary>
    private static TopLevel? ResolveTopLevel()
    {
        if (Avalonia.Application.Current?.ApplicationLifetime
            is not IClassicDesktopStyleApplicationLifetime { } desktop)
        {
            return null;
        }

        // Can still be null when no window is active and MainWindow is unset.
        return desktop.Windows.FirstOrDefault(w => w.IsActive) ?? desktop.MainWindow;
    }
}
