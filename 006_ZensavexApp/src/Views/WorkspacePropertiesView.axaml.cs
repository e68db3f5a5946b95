/*
 * Supplies two translucent highlight brushes and a data template that builds a view for each agent
 * usage item.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using Zensavex.App.ViewModels;
namespace Zensavex.App.Views;

public partial class WorkspacePropertiesView : UserControl
{
    private static IBrush CreateSubtleHighlightBrush()
    {
        return new SolidColorBrush(Color.FromUInt32(0x147FB894U));
    }

    private static IBrush CreateHighlightBrush()
    {
        return new SolidColorBrush(Color.FromUInt32(0x267FB894U));
    }

    private static IDataTemplate CreateAgentUsageTemplate()
    {
        // Both lambda arguments are discarded, so each item's view is built fresh without reading
        // the item itself.
        return new FuncDataTemplate<AgentUsagePresentation>((_, _) => CreateAgentUsageView());
    }
}
