using Avalonia.Controls;

namespace Zensavex.App.Views;

/// <summary>
/// Settings panel for the zensavex CLI binary installation.
/// </summary>
public partial class StatusIntegrationsSettingsView : UserControl
{
    /// <summary>
    /// Initializes the status integrations settings view.
    /// </summary>
    public StatusIntegrationsSettingsView()
    {
        // Loads the markup, whose compiled bindings expect a StatusIntegrationsSettingsViewModel
        // as the DataContext.
        InitializeComponent();
    }
}
