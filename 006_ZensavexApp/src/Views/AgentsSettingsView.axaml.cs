/*
 * Avalonia user control whose code-behind only loads its XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

public partial class AgentsSettingsView : UserControl
{
    public AgentsSettingsView()
    {
        // Builds the controls declared in the paired XAML file.
        InitializeComponent();
    }
}
