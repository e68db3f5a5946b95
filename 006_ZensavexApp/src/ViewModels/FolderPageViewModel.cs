using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Content model for the in-window folder face. <see cref="MainViewModel"/>
/// carries no per-page state; the content area binds here.
/// </summary>
public partial class FolderPageViewModel : ViewModelBase
{
    /// <summary>
    /// The folder shown; null when no folder is shown.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFolder))]
    public partial FolderNodeViewModel? Node { get; set; }

    /// <summary>
    /// Session to emphasize, or null.
    /// </summary>
    [ObservableProperty]
    public partial Guid? FocusedSessionId { get; set; }

    /// <summary>
    /// Raised whenever Node changes, through the NotifyPropertyChangedFor on Node.
    /// </summary>
    public bool HasFolder => Node is not null;

    /// <summary>
    /// Shows a folder, optionally emphasizing one of its sessions.
    /// </summary>
    public void Show(FolderNodeViewModel folder, FolderSessionNodeViewModel? focus)
    {
        // Node is set before the focus id so bindings reading the focus find the new folder
        // already in place.
        Node = folder;
        // Passing no focus clears any focus left from the previously shown folder.
        FocusedSessionId = focus?.Id;
    }

    public void Clear()
    {
        Node = null;
        // Clearing the focus as well keeps a stale session id from being emphasized when another
        // folder is shown later.
        FocusedSessionId = null;
    }
}
