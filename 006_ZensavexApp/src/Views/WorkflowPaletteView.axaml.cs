/*
 * Avalonia user control whose constructor loads its markup-defined layout through
 * InitializeComponent.
 */
using Avalonia.Controls;

namespace Zensavex.App.Views;

public partial class WorkflowPaletteView : UserControl
{
    public const double PaletteWidth = 236;

    public WorkflowPaletteView()
    {
        InitializeComponent();
    }
}
