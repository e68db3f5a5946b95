/*
 * Sidebar user control whose constructor only loads its markup layout.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;

namespace Zensavex.App.Views;

public partial class Sidebar : UserControl
{
    public Sidebar()
    {
        // Without this call, the control shows no content.
        AvaloniaXamlLoader.Load(this);
    }
}
