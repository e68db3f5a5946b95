/*
 * Passes an image path to a preview handler that is assigned from outside and shared, and skips
 * the call when the path or the handler is missing.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

public sealed partial class InboxPanelViewModel : ObservableObject
{
    /// <summary>
    /// Static, so one handler serves every panel instance.
    /// </summary>
    public static Func<string, Task>? OpenInPreview { get; set; }

    [RelayCommand]
    private async Task OpenImageAsync(string? absolutePath)
    {
        if (string.IsNullOrEmpty(absolutePath) || OpenInPreview == null) return;
        await OpenInPreview(absolutePath);
    }
}
