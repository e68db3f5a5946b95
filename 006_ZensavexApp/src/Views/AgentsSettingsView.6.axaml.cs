/*
 * Builds the Settings Agents page in code: the constructor loads the XAML markup, and helper
 * methods create a horizontal strip of segmented choice buttons, each bound to an option item's
 * Label and IsSelected, and an expandable row for each agent. Every control built here gets its
 * values through bindings against its DataContext, so the bound items hold the state.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;

namespace Zensavex.App.Views;

/// <summary>
/// Settings ▸ Agents page implemented as a UserControl.
/// </summary>
public partial class AgentsSettingsView : UserControl
{
    public AgentsSettingsView()
    {
        // The row builder looks up its templates by resource key, so those keys must be reachable
        // from this control, for example through the loaded markup.
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Horizontal strip that hosts the segmented choice buttons.
    /// </summary>
    private static Control BuildSegmentStrip()
    {
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2d,
        };
    }

    /// <summary>
    /// One segmented choice button, bound to its option item.
    /// </summary>
    private static Control BuildSegmentButton()
    {
        var button = new RadioButton();
        button.Classes.Add("segment");
        button.Classes.Add("muted");
        button.Bind(ContentControl.ContentProperty, new Binding("Label"));
        button.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
        return button;
    }

    /// <summary>
    /// One agent row: an expander whose body shows either the install panel
    /// or the status note of an installed agent.
    /// </summary>
    private Control BuildAgentRow()
    {
        var row = new Border();
        row.Classes.Add("agent-row");

        var expander = new Expander();
        row.Child = expander;
        expander.Classes.Add("row-expander");
        expander.HorizontalAlignment = HorizontalAlignment.Stretch;
        // An empty Binding passes the whole agent item as the header for the AgentRowHeader
        // template to render. If that key is not found, the as-cast leaves the template null.
        expander.Bind(HeaderedContentControl.HeaderProperty, new Binding());
        expander.HeaderTemplate = this.FindResource("AgentRowHeader") as IDataTemplate;
        // TwoWay writes the user's expand or collapse back into the item's IsExpanded.
        expander.Bind(Expander.IsExpandedProperty, new Binding("IsExpanded") { Mode = BindingMode.TwoWay });

        // A Panel overlays its children in the same area, so the install panel and the detail
        // appear according to the ShowInstallPanel and IsInstalled flags, and both are visible if
        // both flags are true.
        var body = new Panel();
        expander.Content = body;

        var install = new ContentControl();
        body.Children.Add(install);
        // As with the header, the install template receives the whole agent item.
        install.Bind(ContentControl.ContentProperty, new Binding());
        install.ContentTemplate = this.FindResource("InstallPanel") as IDataTemplate;
        install.Bind(Visual.IsVisibleProperty, new Binding("ShowInstallPanel"));

        var detail = new Border();
        body.Children.Add(detail);
        detail.Classes.Add("settings-detail");
        detail.Padding = new Thickness(56d, 4d, 16d, 6d);
        detail.Bind(Visual.IsVisibleProperty, new Binding("IsInstalled"));

        var subrow = new Border();
        detail.Child = subrow;
        subrow.Classes.Add("agent-subrow");
        subrow.Classes.Add("first");

        var note = new StackPanel { Name = "CatalogStatusNote" };
        subrow.Child = note;

        var title = new TextBlock { Text = "Status updates" };
        title.Classes.Add("inset-title");
        note.Children.Add(title);

        var status = new TextBlock();
        note.Children.Add(status);
        status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        status.Classes.Add("subrow-desc");

        return row;
    }
}
