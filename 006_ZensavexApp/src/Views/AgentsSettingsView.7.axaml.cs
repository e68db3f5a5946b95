/*
 * Avalonia user control whose constructor only builds its paired markup.
 */
using Avalonia.Controls;

namespace Zensavex.App.Views;

public partial class AgentsSettingsView : UserControl
{
    public AgentsSettingsView()
    {
        // Without this call, the controls declared in the markup are never created.
        InitializeComponent();
    }
}
