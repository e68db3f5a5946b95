using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Zensavex.Application.Services;

namespace Zensavex.App.Services;

/// <summary>
/// Avalonia <see cref="IFolderPicker"/> — <c>IStorageProvider.OpenFolderPickerAsync</c> (<c>NSOpenPanel</c>
/// in folder mode on macOS, <c>IFileDialog</c> on Windows, GTK's folder chooser on Linux). Anchored
/// to the focused window, falling back to <c>MainWindow</c> when nothing holds focus.
/// </summary>
public class AvaloniaFolderPicker : IFolderPicker
{
    public async Task<string?> PickFolderAsync(string title, CancellationToken cancellationToken = default)
    {
        var topLevel = ResolveTopLevel();

        if (topLevel is null)
        {
            return null;
        }

        // The token is not passed on, so cancelling does not close a dialog that is already open.
        var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(
            new FolderPickerOpenOptions { Title = title, AllowMultiple = false });

        if (folders.Count == 0)
        {
            return null;
        }

        // Can be null when the chosen folder has no local filesystem path.
        return folders[0].TryGetLocalPath();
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

        return desktop.Windows.FirstOrDefault(w => w.IsActive) ?? desktop.MainWindow;
    }
}
