/*
 * Avalonia user control that only loads its paired XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

public partial class RepositoriesDashboardView : UserControl
{
    public RepositoriesDashboardView()
    {
        // Builds the controls declared in the XAML markup.
        InitializeComponent();
    }
}
