/*
 * Shows a single-select folder dialog over the active or main window and returns the chosen
 * folder's local path. It returns null when there is no classic desktop lifetime or window, the
 * dialog is dismissed, or the folder has no local path.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Zensavex.Application.Services;

namespace Zensavex.App.Services;

public class AvaloniaFolderPicker : IFolderPicker
{
    public async Task<string?> PickFolderAsync(string title, CancellationToken cancellationToken = default)
    {
        var topLevel = ResolveTopLevel();
        if (topLevel is null)
        {
            return null;
        }

        var result = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false
        });

        // An empty result means the dialog was dismissed.
        if (result.Count == 0)
        {
            return null;
        }

        return result[0].TryGetLocalPath();
    }

    private static Avalonia.Controls.TopLevel? ResolveTopLevel()
    {
        if (Avalonia.Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime)
        {
            return null;
        }
        // The active window comes first so the dialog opens over the window in use; MainWindow is
        // the fallback and may be null.
        return lifetime.Windows.FirstOrDefault(w => w.IsActive) ?? lifetime.MainWindow;
    }
}
