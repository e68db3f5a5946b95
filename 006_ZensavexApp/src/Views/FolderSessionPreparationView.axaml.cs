/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace Zensavex.App.Views;

public partial class FolderSessionPreparationView : UserControl
{
    public FolderSessionPreparationView()
    {
        InitializeComponent();
    }
}
