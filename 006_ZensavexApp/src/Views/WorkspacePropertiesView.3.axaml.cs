/*
 * Builds the brushes and the items-panel template for the workspace properties view, creating a
 * new instance on every call so that no caller shares one.
 */
namespace Zensavex.App.Views
{
    public partial class WorkspacePropertiesView : global::Avalonia.Controls.UserControl
    {
    	private static global::Avalonia.Media.IBrush CreateFaintAccentBrush() {
    		return new global::Avalonia.Media.SolidColorBrush() {
    			// The packed value holds alpha, red, green and blue in one unsigned integer.
    			Color = global::Avalonia.Media.Color.FromUInt32(343914644U)
    		};
    	}

    	private static global::Avalonia.Media.IBrush CreateAccentBrush() {
    		return new global::Avalonia.Media.SolidColorBrush() {
    			Color = global::Avalonia.Media.Color.FromUInt32(645904532U)
    		};
    	}

    	private static global::Avalonia.Controls.ITemplate<global::Avalonia.Controls.Panel?> CreateItemsPanel() {
    		// The lambda runs each time the template is built, so every items control gets its own
    		// StackPanel.
    		return new global::Avalonia.Controls.Templates.FuncTemplate<global::Avalonia.Controls.Panel?>(() => {
    			global::Avalonia.Controls.StackPanel panel = new global::Avalonia.Controls.StackPanel();
    			// At Template priority, a local value set on the panel takes precedence over this
    			// spacing of 10.
    			panel.SetValue(global::Avalonia.Controls.StackPanel.SpacingProperty, 10d, global::Avalonia.Data.BindingPriority.Template);
    			return panel;
    		});
    	}
    }
}
