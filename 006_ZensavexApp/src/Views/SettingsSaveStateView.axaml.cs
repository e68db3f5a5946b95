using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Zensavex.App.Views;

public partial class SettingsSaveStateView : UserControl
{
    public SettingsSaveStateView()
    {
        // Loads the markup; compiled bindings expect a SettingsSaveState DataContext.
        InitializeComponent();
    }
}
