/*
 * Forces one extra repaint after the control first renders, then renders normally on every later
 * pass; it also builds horizontal item panels with 6-unit spacing.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Zensavex.App.Services;
using Zensavex.App.ViewModels;
using Zensavex.Domain.Models;
using LiveMarkdown.Avalonia;

#pragma warning disable CA1061 // Do not hide base class methods

namespace Zensavex.App.Views;

/// <summary>
/// Code-behind for OnboardingProjectView.axaml.
/// </summary>
public partial class OnboardingProjectView : UserControl
{
    public override void Render(Avalonia.Media.DrawingContext context)
    {
        if (!_webViewActivated)
        {
            // Setting the flag before drawing means the repaint posted below takes the normal
            // path, so only one extra repaint happens.
            _webViewActivated = true;
            base.Render(context);
            // The redraw is queued at Render priority to run after the current pass finishes,
            // rather than inside it.
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => this.InvalidateVisual(),
                Avalonia.Threading.DispatcherPriority.Render);
            return;
        }
        base.Render(context);
    }

    private static StackPanel CreateHorizontalItemsPanel()
    {
        // Each call returns a new panel.
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6d
        };
    }
}
