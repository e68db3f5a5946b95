/*
 * Avalonia user control whose constructor loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace Zensavex.App.Views;

public partial class RepositoryDetailView : UserControl
{
    public RepositoryDetailView()
    {
        // Builds the controls declared in the paired markup file.
        InitializeComponent();
    }
}
