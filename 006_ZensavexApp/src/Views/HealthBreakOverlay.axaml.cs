using Avalonia.Controls;

namespace Zensavex.App.Views;

/// <summary>
/// The break screen over the main window (<see cref="ViewModels.HealthViewModel.IsBreakActive"/>).
/// MainWindow's input guard lets keys and text through only to controls inside it.
/// </summary>
public partial class HealthBreakOverlay : UserControl
{
    public HealthBreakOverlay()
    {
        InitializeComponent();
    }
}
