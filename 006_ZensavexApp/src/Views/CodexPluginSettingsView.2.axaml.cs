using Avalonia.Controls;

namespace Zensavex.App.Views;

/// <summary>
/// Code-behind for the local Codex plugin settings tab.
/// </summary>
public partial class CodexPluginSettingsView : UserControl
{
    public CodexPluginSettingsView()
    {
        // InitializeComponent loads the XAML layout, so controls are unset before this call.
        InitializeComponent();
    }
}
