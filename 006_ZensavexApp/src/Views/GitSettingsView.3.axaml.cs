/*
 * Avalonia user control whose code-behind only loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace Zensavex.App.Views;

public partial class GitSettingsView : UserControl
{
    public GitSettingsView()
    {
        // Named child controls from the XAML are not available before this call.
        InitializeComponent();
    }
}
