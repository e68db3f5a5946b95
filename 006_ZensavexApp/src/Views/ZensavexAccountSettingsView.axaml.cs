using Avalonia.Controls;

namespace Zensavex.App.Views;

/// <summary>
/// The Zensavex Account section of Settings: the signed-in identity, the server
/// address form, and the sign-in, sign-out, manage, check-for-updates, and
/// forget affordances, all laid out and bound in XAML.
/// </summary>
public partial class ZensavexAccountSettingsView : UserControl
{
    public ZensavexAccountSettingsView()
    {
        // Loads the compiled XAML; bindings expect a SettingsViewModel DataContext set by the
        // parent.
        InitializeComponent();
    }
}
