/*
 * Builds, in code, the button row that starts a new workflow from a template item. Each binding
 * reads the item set as the row's data context: its name, description, automation id, and a
 * Trigger object that styles the leading tile. The command comes from the nearest ancestor
 * ItemsControl's data context, and the item itself is the parameter, so one command serves every
 * row.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

/// <summary>
/// A reusable workflow explorer view. Builds the new-workflow row, whose
/// command comes from the owning items control's view model.
/// </summary>
public partial class WorkflowLibraryView : Avalonia.Controls.UserControl
{
    private Control BuildNewWorkflowRow()
    {
        // The "as" cast leaves this null when the resource is missing or is not a converter, and
        // every binding below then gets a null converter.
        var trigger = this.FindResource("Trigger") as IValueConverter;

        var row = new Button();
        row.Classes.Add("menu-row");
        row.Classes.Add("keyed");
        row.Classes.Add(MenuRowClass);
        row.Bind(AutomationProperties.AutomationIdProperty, new Binding("MenuAutomationId"));
        row.Bind(AutomationProperties.NameProperty, new Binding("Name"));
        // Walks up to the hosting ItemsControl because the row's own data context is the item, not
        // the view model that owns the command.
        row.Bind(Button.CommandProperty, new Binding("DataContext.StartTemplateCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl),
            },
        });
        // A binding with no path yields the data context itself, so the command receives the whole
        // template item.
        row.Bind(Button.CommandParameterProperty, new Binding());
        row.Click += OnNewWorkflowRowClick;

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 10,
        };
        row.Content = grid;

        var tile = new Border();
        tile.Classes.Add("new-workflow-tile");
        tile.Bind(Border.BackgroundProperty, new Binding("Trigger")
        {
            Converter = trigger,
            ConverterParameter = "tile",
        });
        tile.Bind(Border.BorderBrushProperty, new Binding("Trigger")
        {
            Converter = trigger,
            ConverterParameter = "tile-border",
        });
        grid.Children.Add(tile);

        // A Panel places its children in the same cell, so the glyph and the icon overlap, and
        // HasGlyph and HasIcon decide which one shows.
        var tileContent = new Panel();
        tile.Child = tileContent;

        var glyph = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        glyph.Bind(TextBlock.TextProperty, new Binding("Trigger.Glyph"));
        glyph.Bind(IsVisibleProperty, new Binding("Trigger.HasGlyph"));
        glyph.Bind(TextBlock.ForegroundProperty, new Binding("Trigger") { Converter = trigger });
        tileContent.Children.Add(glyph);

        var icon = new LucideIcon
        {
            Size = 13,
        };
        icon.Bind(LucideIcon.KindProperty, new Binding("Trigger.IconKind"));
        icon.Bind(IsVisibleProperty, new Binding("Trigger.HasIcon"));
        icon.Bind(LucideIcon.ForegroundProperty, new Binding("Trigger") { Converter = trigger });
        tileContent.Children.Add(icon);

        var text = new StackPanel();
        // Column 1 is the star column, so the text takes the width left over after the Auto-sized
        // tile.
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        var label = new TextBlock();
        label.Classes.Add("new-workflow-label");
        label.Bind(TextBlock.TextProperty, new Binding("Name"));
        text.Children.Add(label);

        var description = new TextBlock();
        description.Classes.Add("new-workflow-description");
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        text.Children.Add(description);

        return row;
    }
}
