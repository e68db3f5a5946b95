/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace Zensavex.App.Views;

public partial class IntegrationsSettingsView : UserControl
{
    public IntegrationsSettingsView()
    {
        // Skipping this leaves the control without its declared content.
        InitializeComponent();
    }
}
