/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace Zensavex.App.Views;

public partial class ZensavexWebhooksSettingsView : UserControl
{
    public ZensavexWebhooksSettingsView()
    {
        InitializeComponent();
    }
}
