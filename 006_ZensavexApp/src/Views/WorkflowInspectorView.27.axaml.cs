/*
 * Builds a workflow node's inspector form in code rather than markup. The result is a DockPanel
 * with a top-docked header and a vertically scrolling body that fills the remaining space. Nearly
 * every element takes its text, visibility, command or brush from a binding against the inherited
 * DataContext, so the form shows little until a view model with those paths is set. The header and
 * the scroll viewer are registered in the caller's name scope under the same strings as their Name
 * values. Two brush converters come from resources once, and the bindings share them, each passing
 * its own converter parameter.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Zensavex.App.Converters;
using Zensavex.App.ViewModels;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

/// <summary>
/// A workflow node's inspector: a header with the node's tile, its type line, an editable
/// name, a "Rename id" button whose references follow, a delete button, the node's problems
/// and tabs; below it a scrolling body with the note, the selected page and the other keys
/// the file keeps, which are edited in YAML.
/// </summary>
public partial class WorkflowInspectorView : UserControl
{
    /// <summary>
    /// Loads the companion XAML. The node form is not built here but by BuildNodeForm.
    /// </summary>
    public WorkflowInspectorView()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Creates the whole control tree and returns its root without attaching it anywhere. The
    /// caller supplies the name scope that receives the two named parts.
    /// </summary>
    private Control BuildNodeForm(INameScope scope)
    {
        // The lookups are cast with a nullable type, so a resource that is not found leaves the
        // bindings that use it with no converter.
        var nodeBrush = (IValueConverter?)this.FindResource("NodeBrush");
        var serviceBrush = (IValueConverter?)this.FindResource("ServiceBrush");

        var root = new DockPanel();
        // The root's automation id follows the node view model's AutomationId. The name box binds
        // a property of the same name, but against a different source.
        root.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));

        // Header: tile, type line, name, rename and delete, problems, tabs.
        var header = new Border
        {
            Name = "WorkflowInspectorHeader",
            Padding = new Thickness(14, 12, 14, 0),
        };
        header.Classes.Add("workflow-inspector-header");
        // The scroll viewer is added after the header and given no dock, so under the DockPanel's
        // default last-child fill it takes all the space the header leaves.
        DockPanel.SetDock(header, Dock.Top);
        // Registering the header lets code that holds this scope find the header by name.
        scope.Register("WorkflowInspectorHeader", header);
        root.Children.Add(header);

        var headerStack = new StackPanel { Spacing = 10 };
        header.Child = headerStack;

        // The columns are the tile (Auto), the title stack (star) and the delete button (Auto),
        // which is placed in column 2 further down.
        var titleRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 10,
        };
        headerStack.Children.Add(titleRow);

        var tile = new Border();
        tile.Classes.Add("workflow-inspector-tile");
        // Adds the "round" class while IsRoundTile is true and removes it when it turns false.
        tile.BindClass("round", new Binding("IsRoundTile"), null);
        // The same NodeKind converter is used three ways; the parameters "tile", "tile-border" and
        // "type-line" are what tell these bindings apart.
        tile.Bind(Border.BackgroundProperty, Bound("NodeKind", nodeBrush, "tile"));
        tile.Bind(Border.BorderBrushProperty, Bound("NodeKind", nodeBrush, "tile-border"));
        titleRow.Children.Add(tile);

        // A plain Panel stacks its children on top of each other. The monogram, service icon,
        // brand mark and node icon each have their own visibility flag, so if several flags are
        // true at once the glyphs overlap.
        var tileContent = new Panel();
        tile.Child = tileContent;

        var serviceMonogram = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        serviceMonogram.Bind(TextBlock.TextProperty, new Binding("Service.Monogram"));
        serviceMonogram.Bind(Visual.IsVisibleProperty, new Binding("ShowsServiceMonogram"));
        serviceMonogram.Bind(TextBlock.ForegroundProperty, Bound("Service", serviceBrush));
        tileContent.Children.Add(serviceMonogram);

        var serviceIcon = new LucideIcon { Size = 14 };
        serviceIcon.Bind(LucideIcon.KindProperty, new Binding("ServiceIcon"));
        serviceIcon.Bind(Visual.IsVisibleProperty, new Binding("ShowsServiceIcon"));
        serviceIcon.Bind(LucideIcon.ForegroundProperty, Bound("Service", serviceBrush));
        tileContent.Children.Add(serviceIcon);

        var brandMark = new Path
        {
            Width = 13,
            Height = 13,
            Stretch = Stretch.Uniform,
        };
        brandMark.Bind(Visual.IsVisibleProperty, new Binding("ShowsBrandMark"));
        // The brand geometry and brush converters are new instances for each call rather than
        // shared resources.
        brandMark.Bind(Path.DataProperty, Bound("Brand", new HarnessBrandGeometryConverter()));
        brandMark.Bind(Shape.FillProperty, Bound("Brand", new BrandBrushConverter()));
        tileContent.Children.Add(brandMark);

        var nodeIcon = new LucideIcon { Size = 15 };
        nodeIcon.Bind(LucideIcon.KindProperty, new Binding("NodeIcon"));
        nodeIcon.Bind(Visual.IsVisibleProperty, new Binding("ShowsNodeIcon"));
        nodeIcon.Bind(LucideIcon.ForegroundProperty, Bound("NodeKind", nodeBrush));
        tileContent.Children.Add(nodeIcon);

        var titleStack = new StackPanel { Spacing = 2 };
        Grid.SetColumn(titleStack, 1);
        titleRow.Children.Add(titleStack);

        // The type line takes the star column and shrinks as needed, while the rename button keeps
        // its natural width.
        var typeRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 4,
        };
        titleStack.Children.Add(typeRow);

        var typeLine = new TextBlock();
        typeLine.Classes.Add("workflow-inspector-type");
        typeLine.Bind(TextBlock.TextProperty, new Binding("TypeLine"));
        AutomationProperties.SetAutomationId(typeLine, "WorkflowInspectorTypeLine");
        typeLine.Bind(TextBlock.ForegroundProperty, Bound("NodeKind", nodeBrush, "type-line"));
        typeRow.Children.Add(typeLine);

        var renameButton = new Button { Content = "Rename id" };
        Grid.SetColumn(renameButton, 1);
        renameButton.Classes.Add("workflow-inspector-rename");
        renameButton.Bind(Button.CommandProperty, new Binding("RenameIdCommand"));
        ToolTip.SetTip(renameButton, "Rename the node's id: its references follow");
        AutomationProperties.SetName(renameButton, "Rename id");
        AutomationProperties.SetAutomationId(renameButton, "WorkflowInspectorRenameId");
        typeRow.Children.Add(renameButton);

        var nameHost = new Panel();
        // The host's DataContext becomes NameField. As a result, Value, Placeholder, IsEditable
        // and AutomationId in the name box resolve against that object, not against the node view
        // model.
        nameHost.Bind(DataContextProperty, new Binding("NameField"));
        titleStack.Children.Add(nameHost);

        var nameBox = new TextBox();
        nameBox.Classes.Add("workflow-inspector-name");
        // The binding is TwoWay so that edits in the box are written back to NameField.Value.
        nameBox.Bind(TextBox.TextProperty, new Binding("Value") { Mode = BindingMode.TwoWay });
        nameBox.Bind(TextBox.PlaceholderTextProperty, new Binding("Placeholder"));
        nameBox.Bind(InputElement.IsEnabledProperty, new Binding("IsEditable"));
        AutomationProperties.SetName(nameBox, "Node name");
        nameBox.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));
        nameHost.Children.Add(nameBox);

        var deleteButton = new Button
        {
            Content = new LucideIcon { Kind = LucideIconKind.Trash2, Size = 13 },
        };
        // The delete button is added to titleRow after the title stack and goes in its third
        // column, on the right of the header.
        Grid.SetColumn(deleteButton, 2);
        deleteButton.Classes.Add("workflow-inspector-icon");
        deleteButton.Bind(Button.CommandProperty, new Binding("DeleteNodeCommand"));
        ToolTip.SetTip(deleteButton, "Delete node");
        AutomationProperties.SetName(deleteButton, "Delete node");
        AutomationProperties.SetAutomationId(deleteButton, "WorkflowInspectorDeleteNode");
        titleRow.Children.Add(deleteButton);

        // The problem template comes from resources. The items panel is a FuncTemplate, so
        // BuildProblemsPanel runs each time the control needs a panel.
        var problems = new ItemsControl
        {
            ItemTemplate = (IDataTemplate?)this.FindResource("WorkflowInspectorProblemNote"),
            ItemsPanel = new FuncTemplate<Panel?>(BuildProblemsPanel),
        };
        problems.Bind(ItemsControl.ItemsSourceProperty, new Binding("Problems"));
        problems.Bind(Visual.IsVisibleProperty, new Binding("HasProblems"));
        AutomationProperties.SetAutomationId(problems, "WorkflowInspectorProblems");
        headerStack.Children.Add(problems);

        var tabs = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(BuildTabsPanel),
            ItemTemplate = new FuncDataTemplate<WorkflowInspectorTabViewModel>((_, tabScope) => BuildTabContent(tabScope)),
        };
        tabs.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tabs"));
        tabs.Bind(Visual.IsVisibleProperty, new Binding("HasTabs"));
        AutomationProperties.SetAutomationId(tabs, "WorkflowInspectorTabs");
        headerStack.Children.Add(tabs);

        // The divider binds HasNote, as the note box in the body does, so the two appear and
        // disappear together.
        var divider = new Border { Height = 2 };
        divider.Bind(Visual.IsVisibleProperty, new Binding("HasNote"));
        headerStack.Children.Add(divider);

        // Body: note, selected page, other keys.
        var scroll = new ScrollViewer
        {
            Name = "WorkflowInspectorScroll",
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        scope.Register("WorkflowInspectorScroll", scroll);
        AutomationProperties.SetAutomationId(scroll, "WorkflowInspectorScroll");
        root.Children.Add(scroll);

        // The bottom margin keeps the last section away from the viewer's lower edge.
        var body = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
        scroll.Content = body;

        var note = new Border { Margin = new Thickness(14, 12, 14, 0) };
        note.Classes.Add("workflow-inspector-note");
        note.Bind(Visual.IsVisibleProperty, new Binding("HasNote"));
        body.Children.Add(note);

        var noteText = new TextBlock();
        noteText.Classes.Add("workflow-inspector-note-text");
        noteText.Bind(TextBlock.TextProperty, new Binding("Note"));
        note.Child = noteText;

        // When SelectedPage changes, the displayed page is replaced. The template covers
        // WorkflowInspectorPageViewModel contents and hands their scope to BuildPageContent.
        var page = new ContentControl
        {
            ContentTemplate = new FuncDataTemplate<WorkflowInspectorPageViewModel>((_, pageScope) => BuildPageContent(pageScope)),
        };
        page.Bind(ContentControl.ContentProperty, new Binding("SelectedPage"));
        body.Children.Add(page);

        var otherSection = new Border();
        otherSection.Classes.Add("workflow-inspector-section");
        // The whole section, including its heading and help text, is hidden when HasOtherKeys is
        // false.
        otherSection.Bind(Visual.IsVisibleProperty, new Binding("HasOtherKeys"));
        body.Children.Add(otherSection);

        var otherStack = new StackPanel { Spacing = 8 };
        otherSection.Child = otherStack;

        var otherHeading = new TextBlock { Text = "OTHER FIELDS" };
        otherHeading.Classes.Add("workflow-inspector-heading");
        otherStack.Children.Add(otherHeading);

        var otherKeys = new TextBlock();
        otherKeys.Classes.Add("workflow-inspector-other-keys");
        // OtherKeysText is shown as a single text, so the view model decides how the keys are
        // joined.
        otherKeys.Bind(TextBlock.TextProperty, new Binding("OtherKeysText"));
        AutomationProperties.SetAutomationId(otherKeys, "WorkflowInspectorOtherKeys");
        otherStack.Children.Add(otherKeys);

        var otherHelp = new TextBlock { Text = "The inspector does not show these keys; the file keeps them." };
        otherHelp.Classes.Add("workflow-inspector-help");
        otherStack.Children.Add(otherHelp);

        var editInYaml = new Button();
        editInYaml.Classes.Add("workflow-inspector-ghost");
        editInYaml.Bind(Button.CommandProperty, new Binding("EditInYamlCommand"));
        // The button hides separately through CanEditInYaml, so the section can list keys without
        // offering the YAML edit.
        editInYaml.Bind(Visual.IsVisibleProperty, new Binding("CanEditInYaml"));
        AutomationProperties.SetName(editInYaml, "Edit in YAML");
        AutomationProperties.SetAutomationId(editInYaml, "WorkflowInspectorEditInYaml");
        otherStack.Children.Add(editInYaml);

        // The button's content is an icon followed by a label in a horizontal row, as opposed to
        // the single icon used on the delete button.
        var editInYamlContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
        };
        editInYamlContent.Children.Add(new LucideIcon
        {
            Kind = LucideIconKind.FileCode,
            Size = 12,
            VerticalAlignment = VerticalAlignment.Center,
        });
        editInYamlContent.Children.Add(new TextBlock { Text = "Edit in YAML" });
        editInYaml.Content = editInYamlContent;

        // Only the root is returned; the caller must place it in the visual tree for the bindings
        // to receive a DataContext.
        return root;
    }

    /// <summary>
    /// Wraps a path, an optional converter and a parameter, which defaults to null, into one
    /// Binding, so that each brush or geometry binding above fits on a single line.
    /// </summary>
    private static Binding Bound(string path, IValueConverter? converter, object? parameter = null) =>
        new(path) { Converter = converter, ConverterParameter = parameter };
}
