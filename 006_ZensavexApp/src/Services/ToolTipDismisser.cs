using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;

namespace Zensavex.App.Services;

/// <summary>
/// Closes hover tool tips that Avalonia would otherwise still show after control-flow handling has moved to a modal dialog or a native open panel.
/// </summary>
internal static class ToolTipDismisser
{
    /// <summary>
    /// Opening a modal or native picker does not turn off the hover state the open pointer already left behind, so the bubble outlives the dialog unless it is closed explicitly.
    /// </summary>
    public static void CloseOpenToolTips(Visual? root)
    {
        if (root is null)
        {
            return;
        }

        // ToList snapshots the matches before any is closed, because closing changes the state the
        // query is filtering on.
        foreach (var control in root.GetSelfAndVisualDescendants().OfType<Control>().Where(ToolTip.GetIsOpen).ToList())
        {
            ToolTip.SetIsOpen(control, false);
        }
    }
}
