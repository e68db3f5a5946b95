using Avalonia.Controls;

namespace Zensavex.App.Views;

/// <summary>
/// The dedicated Folder page: one registered folder's record, with the folder's
/// name, an "open folder" link, the folder's "New session" primary, the sessions
/// list for this folder with each session's state and recovery actions, and the
/// "Zensavex never changes this folder…" trust line.
/// </summary>
public partial class FolderPageView : UserControl
{
    /// <summary>
    /// The layout and its bindings come from the XAML, which expects a FolderPageViewModel as
    /// DataContext; buttons bind commands on the window's MainWindowViewModel.
    /// </summary>
    public FolderPageView()
    {
        InitializeComponent();
    }
}
