/*
 * Builds the workflow inspector panel in code: a header docked at the top, with a service tile and
 * a title, above a scrolling body of notes, field rows, counts, problems and help text. Every
 * value and visibility flag is bound by path to the inherited DataContext. The view model
 * therefore decides what shows, and this code only arranges the controls. BuildFieldRow and
 * ServiceBrushBinding are helpers for BuildInspectorContent, and both look up named resources
 * while the tree is being built. Because they use `as` casts, a missing template or converter
 * leaves that property null rather than throwing.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using Zensavex.App.Services;
using Zensavex.App.ViewModels;
using Zensavex.Application.Services.Workflows;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

public partial class WorkflowInspectorView : UserControl
{
    private Control BuildInspectorContent()
    {
        var root = new DockPanel();
        root.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));

        var header = new Border();
        root.Children.Add(header);
        // The scroll viewer added later is not docked, so as the last child it fills the space
        // below this header.
        DockPanel.SetDock(header, Dock.Top);
        header.Classes.Add("workflow-inspector-header");
        header.Padding = new Thickness(14, 12, 14, 12);

        var headerRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10
        };
        header.Child = headerRow;

        var tile = new Border();
        headerRow.Children.Add(tile);
        tile.Classes.Add("workflow-inspector-tile");
        tile.Width = 26;
        tile.Height = 26;
        tile.CornerRadius = new CornerRadius(7);
        // The same Service value feeds the background, the border and the foreground brushes
        // through one converter. Only the converter parameter differs: "tile", "tile-border", or
        // null for the glyph colour.
        tile.Bind(Border.BackgroundProperty, ServiceBrushBinding("Service", "tile"));
        tile.Bind(Border.BorderBrushProperty, ServiceBrushBinding("Service", "tile-border"));

        // The monogram and the icon share this single Panel cell and overlap, so ShowsMonogram and
        // ShowsIcon choose which one is seen.
        var tileContent = new Panel();
        tile.Child = tileContent;

        var monogram = new TextBlock();
        tileContent.Children.Add(monogram);
        monogram.Bind(TextBlock.TextProperty, new Binding("Service.Monogram"));
        monogram.FontSize = 11;
        monogram.FontWeight = FontWeight.Bold;
        monogram.HorizontalAlignment = HorizontalAlignment.Center;
        monogram.VerticalAlignment = VerticalAlignment.Center;
        monogram.Bind(Visual.IsVisibleProperty, new Binding("Service.ShowsMonogram"));
        monogram.Bind(TextBlock.ForegroundProperty, ServiceBrushBinding("Service", null));

        var serviceIcon = new LucideIcon();
        tileContent.Children.Add(serviceIcon);
        serviceIcon.Bind(LucideIcon.KindProperty, new Binding("Service.IconKind"));
        serviceIcon.Size = 13;
        serviceIcon.Bind(Visual.IsVisibleProperty, new Binding("Service.ShowsIcon"));
        serviceIcon.Bind(LucideIcon.ForegroundProperty, ServiceBrushBinding("Service", null));

        var title = new TextBlock();
        headerRow.Children.Add(title);
        title.Classes.Add("workflow-inspector-strong");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));

        var scroll = new ScrollViewer();
        root.Children.Add(scroll);
        scroll.Name = "WorkflowInspectorScroll";
        // With horizontal scrolling disabled, the body is measured at the viewport width instead
        // of an unbounded width. Long text is therefore laid out within the panel.
        scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        AutomationProperties.SetAutomationId(scroll, "WorkflowInspectorScroll");

        var body = new StackPanel
        {
            Margin = new Thickness(14),
            Spacing = 14
        };
        scroll.Content = body;

        var emptyText = new TextBlock();
        body.Children.Add(emptyText);
        emptyText.Classes.Add("workflow-inspector-body");
        emptyText.Text = "Nothing to show while the workflow does not open.";
        // The empty message follows IsEmpty, while the detail elements below follow HasDetails.
        // These are independent flags, so the view model must keep them from both being true.
        emptyText.Bind(Visual.IsVisibleProperty, new Binding("IsEmpty"));

        // Each field row gets its own view-model object as content, and the shared row template
        // renders it.
        body.Children.Add(BuildFieldRow("PrimaryField"));
        body.Children.Add(BuildFieldRow("SecondaryField"));

        var originNote = new Border();
        body.Children.Add(originNote);
        originNote.Classes.Add("workflow-inspector-note");
        originNote.Bind(Visual.IsVisibleProperty, new Binding("HasOrigin"));

        var originRow = new DockPanel();
        originNote.Child = originRow;

        var originIcon = new LucideIcon();
        originRow.Children.Add(originIcon);
        DockPanel.SetDock(originIcon, Dock.Left);
        originIcon.Kind = LucideIconKind.TriangleAlert;
        originIcon.Size = 13;
        originIcon.Margin = new Thickness(0, 1, 8, 0);
        originIcon.VerticalAlignment = VerticalAlignment.Top;
        // A resource observable is used here instead of a one-time lookup, so the icon colour
        // follows later changes to TextMutedBrush.
        originIcon.Bind(LucideIcon.ForegroundProperty, this.GetResourceObservable("TextMutedBrush"));

        var originText = new TextBlock();
        originRow.Children.Add(originText);
        originText.Classes.Add("workflow-inspector-note-text");
        originText.Bind(TextBlock.TextProperty, new Binding("OriginText"));
        AutomationProperties.SetAutomationId(originText, "WorkflowInspectorOrigin");

        var counts = new TextBlock();
        body.Children.Add(counts);
        counts.Classes.Add("workflow-inspector-body");
        counts.Bind(TextBlock.TextProperty, new Binding("CountsText"));
        counts.Bind(Visual.IsVisibleProperty, new Binding("HasDetails"));
        AutomationProperties.SetAutomationId(counts, "WorkflowInspectorCounts");

        var problems = new ItemsControl();
        body.Children.Add(problems);
        problems.Bind(ItemsControl.ItemsSourceProperty, new Binding("Problems"));
        problems.Bind(Visual.IsVisibleProperty, new Binding("HasProblems"));
        // The item template and the items panel are both assigned before the items are shown. The
        // panel comes from a FuncTemplate, so BuildProblemsPanel runs whenever the control builds
        // its panel.
        problems.ItemTemplate = this.FindResource("WorkflowInspectorProblemNote") as IDataTemplate;
        AutomationProperties.SetAutomationId(problems, "WorkflowInspectorProblems");
        problems.ItemsPanel = new FuncTemplate<Panel?>(BuildProblemsPanel);

        var help = new TextBlock();
        body.Children.Add(help);
        help.Classes.Add("workflow-inspector-help");
        help.Bind(TextBlock.TextProperty, new Binding("HelpText"));
        help.Bind(Visual.IsVisibleProperty, new Binding("HasDetails"));

        return root;
    }

    /// <summary>
    /// Wraps the view-model object at the given path in a ContentControl and renders it with the
    /// WorkflowInspectorFieldRow template. Stretch alignment lets the template take the full row
    /// width, and the row is shown only while HasDetails is true.
    /// </summary>
    private ContentControl BuildFieldRow(string path)
    {
        var row = new ContentControl();
        row.Bind(ContentControl.ContentProperty, new Binding(path));
        row.ContentTemplate = this.FindResource("WorkflowInspectorFieldRow") as IDataTemplate;
        row.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        row.Bind(Visual.IsVisibleProperty, new Binding("HasDetails"));
        return row;
    }

    /// <summary>
    /// Creates a binding to the given path that runs the value through the ServiceBrush converter,
    /// passing the given parameter. The resource is looked up each time a binding is created.
    /// </summary>
    private Binding ServiceBrushBinding(string path, string? parameter)
    {
        return new Binding(path)
        {
            Converter = this.FindResource("ServiceBrush") as IValueConverter,
            ConverterParameter = parameter
        };
    }
}
