/*
 * Avalonia code-behind for a user control that builds its XAML-declared layout on construction.
 */
using Avalonia.Controls;

namespace Zensavex.App.Views;

public partial class FolderSessionReviewView : UserControl
{
    public FolderSessionReviewView()
    {
        // Without this call, the controls declared in markup are never created.
        InitializeComponent();
    }
}
