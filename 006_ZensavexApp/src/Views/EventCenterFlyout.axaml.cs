/*
 * Avalonia user control whose code-behind only builds its markup-defined layout.
 */
using Avalonia.Controls;

namespace Zensavex.App.Views;

public partial class EventCenterFlyout : UserControl
{
    public EventCenterFlyout()
    {
        // Must run first, or named child controls stay unset.
        InitializeComponent();
    }
}
