/*
 * Avalonia window code-behind: the constructor loads its XAML layout, then calls WireRequestClose
 * on itself.
 */
using Avalonia.Controls;

namespace Zensavex.App.Views;

public partial class LfsDialog : Window
{
    public LfsDialog()
    {
        InitializeComponent();
        this.WireRequestClose();
    }
}
