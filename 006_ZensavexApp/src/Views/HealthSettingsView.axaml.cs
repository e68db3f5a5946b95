using Avalonia.Controls;

namespace Zensavex.App.Views;

/// <summary>
/// Settings editor for health work and break durations.
/// </summary>
public partial class HealthSettingsView : UserControl
{
    public HealthSettingsView()
    {
        // Loads the XAML; the named inputs exist only after this call.
        InitializeComponent();
    }
}
