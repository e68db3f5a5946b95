/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;


namespace Zensavex.App.Views;


public partial class GitUserSettingsView : UserControl
{
    public GitUserSettingsView()
    {
        // Builds the controls declared in the paired XAML file.
        InitializeComponent();
    }
}
