/*
 * Builds in code the agent list shown in the workspace properties: a spaced panel to hold entries,
 * and an entry whose icon, heading, session line and usage section all bind by name to the entry's
 * data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Zensavex.App.Converters;
using Path = Avalonia.Controls.Shapes.Path;

namespace Zensavex.App.Views;

public partial class WorkspacePropertiesView : UserControl
{
    private static Panel BuildAgentsPanel()
    {
        var panel = new StackPanel();
        // Template priority lets a local value set on the returned panel take precedence over this
        // default spacing.
        panel.SetValue(StackPanel.SpacingProperty, 10d, BindingPriority.Template);
        return panel;
    }

    private Control BuildAgentEntry()
    {
        var entry = new StackPanel { Spacing = 5 };
        entry.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        entry.Children.Add(header);

        var brandIcon = new Path
        {
            Width = 12,
            Height = 12,
            Stretch = Stretch.Uniform,
            Margin = new Thickness(0, 2, 6, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        header.Children.Add(brandIcon);
        // Follows the TextDimBrush resource, so the icon's fill updates if that resource changes.
        brandIcon.Bind(Path.FillProperty, brandIcon.GetResourceObservable("TextDimBrush"));
        brandIcon.Bind(Path.DataProperty, new Binding("Harness")
        {
            Converter = (IValueConverter)new HarnessBrandGeometryConverter().ProvideValue(null!),
        });
        // Binds to the icon's own Data, so the icon is hidden whenever the converter yields no
        // geometry for the harness.
        brandIcon.Bind(Visual.IsVisibleProperty, new Binding("Data")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.Self),
            Converter = ObjectConverters.IsNotNull,
        });

        var heading = new TextBlock();
        header.Children.Add(heading);
        // The heading takes the star column and fills the width left after the auto-sized icon.
        Grid.SetColumn(heading, 1);
        heading.Classes.Add("agent-heading");
        heading.Bind(TextBlock.TextProperty, new Binding("Title"));
        heading.Bind(ToolTip.TipProperty, new Binding("TitleToolTip"));

        var session = new TextBlock();
        entry.Children.Add(session);
        session.Classes.Add("session-header");
        session.Bind(TextBlock.TextProperty, new Binding("SessionTitle"));
        session.Bind(ToolTip.TipProperty, new Binding("SessionTitle"));

        var usage = new ContentControl();
        entry.Children.Add(usage);
        usage.Bind(ContentControl.ContentProperty, new Binding("Usage"));
        // The template is looked up once from this control's resources; the as-cast leaves it null
        // if the resource is missing or is not a template.
        usage.ContentTemplate = this.FindResource("AgentUsageTemplate") as IDataTemplate;
        usage.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        // The usage section is hidden unless Usage.HasData is true.
        usage.Bind(Visual.IsVisibleProperty, new Binding("Usage.HasData"));

        return entry;
    }
}
