/*
 * Builds in code the inspector panel for a loop node: a header with a coloured icon tile and
 * title, above a scrolling body of problems, field rows, members, a remove button and a note. Each
 * part binds by property name to the DataContext the panel inherits. NodeBrushBinding turns the
 * context's Kind into a brush through the NodeBrush converter resource, and its parameter picks
 * the variant. FieldRow shows one field object through the shared WorkflowInspectorFieldRow
 * template. Templates and the converter are fetched with FindResource while the controls are
 * built, so these resources must be reachable from this control at that moment.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

public partial class WorkflowInspectorView : UserControl
{
    public WorkflowInspectorView()
    {
        InitializeComponent();
    }

    private Control BuildLoopInspector()
    {
        var root = new DockPanel();
        // The root's automation id comes from the data context, while the child ids below are
        // fixed strings.
        root.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));

        var header = new Border
        {
            Classes = { "workflow-inspector-header" },
            Padding = new Thickness(14, 12, 14, 12),
        };
        DockPanel.SetDock(header, Dock.Top);

        var headerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 10,
        };

        var tileIcon = new LucideIcon
        {
            Kind = LucideIconKind.Repeat,
            Size = 14,
        };
        // Passes no converter parameter, unlike the tile background and border, which ask for the
        // tile and tile-border variants of the same Kind-based brush.
        tileIcon.Bind(LucideIcon.ForegroundProperty, NodeBrushBinding(null));

        var tile = new Border
        {
            Classes = { "workflow-inspector-tile" },
            Width = 28,
            Height = 28,
            Child = tileIcon,
        };
        tile.Bind(Border.BackgroundProperty, NodeBrushBinding("tile"));
        tile.Bind(Border.BorderBrushProperty, NodeBrushBinding("tile-border"));
        headerGrid.Children.Add(tile);

        var titleStack = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Column 1 is the star column, so the title stack takes whatever width the Auto-sized tile
        // in column 0 leaves.
        Grid.SetColumn(titleStack, 1);

        var typeText = new TextBlock
        {
            Classes = { "workflow-inspector-type" },
            Text = "LOOP",
        };
        typeText.Bind(TextBlock.ForegroundProperty, NodeBrushBinding("type-line"));
        titleStack.Children.Add(typeText);

        var titleText = new TextBlock
        {
            Classes = { "workflow-inspector-strong" },
        };
        titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
        AutomationProperties.SetAutomationId(titleText, "WorkflowInspectorLoopTitle");
        titleStack.Children.Add(titleText);

        headerGrid.Children.Add(titleStack);
        header.Child = headerGrid;
        root.Children.Add(header);

        // Disabling the horizontal bar keeps the body at the viewport's width instead of letting
        // it grow sideways.
        var scroll = new ScrollViewer
        {
            Name = "WorkflowInspectorScroll",
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        AutomationProperties.SetAutomationId(scroll, "WorkflowInspectorScroll");

        var body = new StackPanel
        {
            Margin = new Thickness(14, 14, 14, 14),
            Spacing = 12,
        };

        // The explicit cast throws if the resource exists but is not an IDataTemplate.
        var problems = new ItemsControl
        {
            ItemTemplate = (IDataTemplate?)this.FindResource("WorkflowInspectorProblemNote"),
        };
        problems.Bind(ItemsControl.ItemsSourceProperty, new Binding("Problems"));
        // Visibility follows HasProblems rather than the item count, so the context must keep
        // HasProblems in step with Problems.
        problems.Bind(Visual.IsVisibleProperty, new Binding("HasProblems"));
        AutomationProperties.SetAutomationId(problems, "WorkflowInspectorProblems");
        body.Children.Add(problems);

        // Each row binds to the object held in that property and draws it with the shared field
        // template; the order of these calls is the display order.
        body.Children.Add(FieldRow("NameField"));
        body.Children.Add(FieldRow("ConditionField"));
        body.Children.Add(FieldRow("LimitField"));

        var membersStack = new StackPanel { Spacing = 6 };
        membersStack.Children.Add(new TextBlock
        {
            Classes = { "workflow-inspector-label" },
            Text = "Members",
        });

        var members = new ItemsControl
        {
            ItemTemplate = (IDataTemplate?)this.FindResource("WorkflowInspectorNodeLink"),
        };
        members.Bind(ItemsControl.ItemsSourceProperty, new Binding("Members"));
        // HasMembers and HasNoMembers are separate flags, so the list and the "No members." text
        // show together or hide together unless the context keeps them opposite.
        members.Bind(Visual.IsVisibleProperty, new Binding("HasMembers"));
        AutomationProperties.SetAutomationId(members, "WorkflowInspectorLoopMembers");
        membersStack.Children.Add(members);

        var noMembers = new TextBlock
        {
            Classes = { "workflow-inspector-body" },
            Text = "No members.",
        };
        noMembers.Bind(Visual.IsVisibleProperty, new Binding("HasNoMembers"));
        membersStack.Children.Add(noMembers);

        var memberProblems = new ItemsControl
        {
            ItemTemplate = (IDataTemplate?)this.FindResource("WorkflowInspectorProblemLine"),
        };
        memberProblems.Bind(ItemsControl.ItemsSourceProperty, new Binding("MemberProblems"));
        // Member problems sit inside the members section, apart from the panel-wide Problems list
        // at the top.
        memberProblems.Bind(Visual.IsVisibleProperty, new Binding("HasMemberProblems"));
        membersStack.Children.Add(memberProblems);

        body.Children.Add(membersStack);

        var removeStack = new StackPanel { Spacing = 6 };

        var removeContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };
        removeContent.Children.Add(new LucideIcon
        {
            Kind = LucideIconKind.Trash2,
            Size = 12,
            VerticalAlignment = VerticalAlignment.Center,
        });
        removeContent.Children.Add(new TextBlock
        {
            Text = "Remove loop",
            VerticalAlignment = VerticalAlignment.Center,
        });

        var removeButton = new Button
        {
            Classes = { "outline", "danger-soft", "workflow-inspector-button" },
            Content = removeContent,
        };
        // The button enables and disables itself from the bound command's CanExecute.
        removeButton.Bind(Button.CommandProperty, new Binding("RemoveLoopCommand"));
        // The button's content is a panel holding an icon and text, so an explicit accessible name
        // is given.
        AutomationProperties.SetName(removeButton, "Remove loop");
        AutomationProperties.SetAutomationId(removeButton, "WorkflowInspectorRemoveLoop");
        removeStack.Children.Add(removeButton);

        var removeHelp = new TextBlock
        {
            Classes = { "workflow-inspector-help" },
        };
        removeHelp.Bind(TextBlock.TextProperty, new Binding("RemoveLoopHelp"));
        removeStack.Children.Add(removeHelp);

        body.Children.Add(removeStack);

        var noteDock = new DockPanel();

        var noteIcon = new LucideIcon
        {
            Kind = LucideIconKind.Info,
            Size = 13,
            Margin = new Thickness(0, 1, 8, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        DockPanel.SetDock(noteIcon, Dock.Left);
        // The resource observable keeps the icon brush in step if TextMutedBrush changes, for
        // example on a theme switch.
        noteIcon.Bind(LucideIcon.ForegroundProperty, noteIcon.GetResourceObservable("TextMutedBrush"));
        noteDock.Children.Add(noteIcon);

        var noteText = new TextBlock
        {
            Classes = { "workflow-inspector-note-text" },
        };
        noteText.Bind(TextBlock.TextProperty, new Binding("Note"));
        // Added last without a dock, the text fills the space to the right of the icon because a
        // DockPanel fills with its last child.
        noteDock.Children.Add(noteText);

        body.Children.Add(new Border
        {
            Classes = { "workflow-inspector-note" },
            Child = noteDock,
        });

        scroll.Content = body;
        root.Children.Add(scroll);

        return root;
    }

    /// <summary>
    /// Returns a new Binding on Kind each time it is called, so each control gets its own instance;
    /// the parameter tells the NodeBrush converter which brush variant to produce.
    /// </summary>
    private Binding NodeBrushBinding(string? parameter)
    {
        return new Binding("Kind")
        {
            Converter = (IValueConverter?)this.FindResource("NodeBrush"),
            ConverterParameter = parameter,
        };
    }

    /// <summary>
    /// HorizontalContentAlignment.Stretch makes the templated row use the full body width, not just
    /// its content's width.
    /// </summary>
    private ContentControl FieldRow(string path)
    {
        var row = new ContentControl
        {
            ContentTemplate = (IDataTemplate?)this.FindResource("WorkflowInspectorFieldRow"),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        row.Bind(ContentControl.ContentProperty, new Binding(path));
        return row;
    }
}
