/*
 * Avalonia user control whose constructor only loads its XAML layout via InitializeComponent.
 */
using Avalonia.Controls;

namespace Zensavex.App.Views;

public partial class GitUserSettingsView : UserControl
{
    public GitUserSettingsView()
    {
        InitializeComponent();
    }
}
