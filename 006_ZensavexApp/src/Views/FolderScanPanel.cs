/*
 * Avalonia user control whose constructor only loads the markup-defined content.
 */
using Avalonia.Controls;

namespace Zensavex.App.Views;

public partial class FolderScanPanel : UserControl
{
    public FolderScanPanel()
    {
        // Builds the child controls declared in the paired markup.
        InitializeComponent();
    }
}
