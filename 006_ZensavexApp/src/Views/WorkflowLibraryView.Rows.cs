/*
 * Builds the workflow library's controls in code: the header's Create workflow flyout, the empty
 * state's gallery of template cards, and the template for one workflow row. The flyout and the
 * gallery both bind the inherited DataContext's StartCards, so they always list the same choices.
 * Each row control binds to the row's own view model, while every command goes through
 * LibraryCommand, which reads from this view's DataContext; one library command thus serves all
 * rows and receives the row as its parameter. AttachNewWorkflowMenu reads CreateWorkflowButton and
 * WorkflowLibraryEmpty and extends them, so they must exist before it runs.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Lucide.Avalonia;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

/// <summary>
/// The pieces of the library layout its other parts call but none defines: one workflow row
/// (<see cref="WorkflowRowViewModel"/>), the header's new-workflow menu (the start cards, each a
/// <see cref="BuildNewWorkflowRow"/>) and the empty state's template cards (<see cref="BuildTemplateCard"/>).
/// </summary>
public partial class WorkflowLibraryView
{
    /// <summary>
    /// Both are null! until AttachNewWorkflowMenu assigns them, so they cannot be read before that
    /// call.
    /// </summary>
    private Button NewWorkflowButton = null!;
    private StackPanel NewWorkflowMenu = null!;
    private (InputElement Element, object? DataContext)? _runSettingFocus;

    /// <summary>The header's Create workflow button opens the menu of start cards; the empty
    /// state gets the same cards as a gallery.</summary>
    private void AttachNewWorkflowMenu(INameScope scope)
    {
        NewWorkflowButton = CreateWorkflowButton;
        // The panel goes through Named with the given scope under the name NewWorkflowMenu.
        // MinWidth 280 keeps the flyout from shrinking to its narrowest card.
        NewWorkflowMenu = Named(scope, "NewWorkflowMenu", new StackPanel { Spacing = 1, MinWidth = 280 });
        // The template ignores both of its arguments. Each generated row gets its
        // WorkflowTemplateChoice as DataContext from the ItemsControl and binds to it.
        var rows = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<WorkflowTemplateChoice>((_, _) => BuildNewWorkflowRow()),
        };
        // The binding has no source, so StartCards comes from the inherited DataContext. That is
        // the library view model, not a row.
        rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("StartCards"));
        NewWorkflowMenu.Children.Add(rows);
        // BottomEdgeAlignedRight opens the menu under the button with their right edges aligned,
        // so the menu extends leftward from the header.
        NewWorkflowButton.Flyout = new Flyout { Content = NewWorkflowMenu, Placement = PlacementMode.BottomEdgeAlignedRight };

        var cards = new ItemsControl
        {
            Margin = new Thickness(0, 12, 0, 0),
            ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel { ItemSpacing = 12, LineSpacing = 12 }),
            ItemTemplate = new FuncDataTemplate<WorkflowTemplateChoice>((_, _) =>
            {
                // The width is set after BuildTemplateCard returns, so it overrides any width the
                // card came with. The same builder can therefore size cards differently elsewhere.
                var card = BuildTemplateCard();
                card.Width = 200;
                return card;
            }),
        };
        cards.Bind(ItemsControl.ItemsSourceProperty, new Binding("StartCards"));
        // With 200-wide cards and 12 of item spacing, 660 fits three cards a line (3×200 + 2×12 =
        // 624). Four would need 836, so the gallery wraps after three.
        WorkflowLibraryEmpty.MaxWidth = 660;
        WorkflowLibraryEmpty.Children.Add(cards);
    }

    /// <summary>A command on the library's view model, reached from inside a row.</summary>
    private Binding LibraryCommand(string name) => new("DataContext." + name) { Source = this };

    /// <summary>
    /// Template for one workflow row: a Button that opens the workflow, laid out in a five-column
    /// grid. The columns hold the trigger tile, the name and summary, the runs and start chips, the
    /// background switch, and the actions menu.
    /// </summary>
    private Control BuildWorkflowRow()
    {
        // The converters are resolved with `as`, so a missing or mistyped resource leaves them
        // null and the bindings run with no converter.
        var trigger = this.FindResource("Trigger") as IValueConverter;
        var tone = this.FindResource("Tone") as IValueConverter;

        var row = new Button();
        row.Classes.Add("workflow-row");
        // The automation id and name come from each row's own data, so automation clients can tell
        // rows apart even though the inner switch and actions button share fixed ids.
        row.Bind(AutomationProperties.AutomationIdProperty, new Binding("RowAutomationId"));
        row.Bind(AutomationProperties.NameProperty, new Binding("Name"));
        row.Bind(ToolTip.TipProperty, new Binding("RowTip"));
        row.Bind(Button.CommandProperty, LibraryCommand("OpenCommand"));
        // An empty Binding passes the whole row view model, which is how OpenCommand knows which
        // workflow to open.
        row.Bind(Button.CommandParameterProperty, new Binding());

        // Only the second column is star-sized. A long name or summary is trimmed with an ellipsis
        // instead of pushing the chips and menu out of the row.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto"), ColumnSpacing = 12 };
        row.Content = grid;

        // With hit testing off, pointer input over the tile reaches the row button as if the tile
        // were not there. The text stack uses the same setting.
        var tile = new Border { Width = 28, Height = 28, CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1), IsHitTestVisible = false };
        // One Trigger value feeds the same converter three times. ConverterParameter picks the
        // brush: "tile" for the fill, "tile-border" for the edge, and none for the glyph and icon
        // foreground.
        tile.Bind(Border.BackgroundProperty, new Binding("Trigger") { Converter = trigger, ConverterParameter = "tile" });
        tile.Bind(Border.BorderBrushProperty, new Binding("Trigger") { Converter = trigger, ConverterParameter = "tile-border" });
        var tileContent = new Panel();
        var glyph = new TextBlock { FontSize = 12, FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        glyph.Bind(TextBlock.TextProperty, new Binding("Trigger.Glyph"));
        // The glyph and the icon share one Panel cell. HasGlyph and HasIcon decide which of them
        // shows.
        glyph.Bind(IsVisibleProperty, new Binding("Trigger.HasGlyph"));
        glyph.Bind(TextBlock.ForegroundProperty, new Binding("Trigger") { Converter = trigger });
        tileContent.Children.Add(glyph);
        var icon = new LucideIcon { Size = 15, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        icon.Bind(LucideIcon.KindProperty, new Binding("Trigger.IconKind"));
        icon.Bind(IsVisibleProperty, new Binding("Trigger.HasIcon"));
        icon.Bind(LucideIcon.ForegroundProperty, new Binding("Trigger") { Converter = trigger });
        tileContent.Children.Add(icon);
        tile.Child = tileContent;
        grid.Children.Add(tile);

        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
        Grid.SetColumn(text, 1);
        var titleLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var name = new TextBlock { FontSize = 13, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush"));
        titleLine.Children.Add(name);
        // Both badges come from BuildBadge and differ only in their text, visibility and tone
        // paths.
        titleLine.Children.Add(BuildBadge("Badge", "HasBadge", "BadgeTone", tone));
        titleLine.Children.Add(BuildBadge("Problems", "HasProblems", "ProblemsTone", tone));
        var unsaved = new Border();
        unsaved.Classes.Add("workflow-badge");
        unsaved.Bind(IsVisibleProperty, new Binding("IsUnsaved"));
        // The binding's Source is the fixed NavTone.Amber rather than a row property. This pushes
        // a constant through the tone converter, so the Unsaved badge gets the same tint brushes a
        // computed amber badge would.
        unsaved.Bind(Border.BackgroundProperty, new Binding { Source = NavTone.Amber, Converter = tone, ConverterParameter = "tint-bg" });
        unsaved.Bind(Border.BorderBrushProperty, new Binding { Source = NavTone.Amber, Converter = tone, ConverterParameter = "tint-border" });
        unsaved.Child = new TextBlock { Text = "Unsaved" };
        titleLine.Children.Add(unsaved);
        text.Children.Add(titleLine);
        var summary = new TextBlock { FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis };
        summary.Bind(TextBlock.TextProperty, new Binding("Summary"));
        summary.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMutedBrush"));
        text.Children.Add(summary);
        grid.Children.Add(text);

        var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(chips, 2);
        // The runs chip shows only while HasActiveRuns is true, and hands the row to
        // ShowRunsOfCommand.
        var runs = new Button { Content = BuildBoundText("ActiveRunsLabel"), VerticalAlignment = VerticalAlignment.Center };
        runs.Classes.Add("workflow-runs-chip");
        ToolTip.SetTip(runs, "Show this workflow's runs");
        runs.Bind(IsVisibleProperty, new Binding("HasActiveRuns"));
        runs.Bind(Button.CommandProperty, LibraryCommand("ShowRunsOfCommand"));
        runs.Bind(Button.CommandParameterProperty, new Binding());
        chips.Children.Add(runs);
        var start = new Button { Content = BuildBoundText("StartLabel"), VerticalAlignment = VerticalAlignment.Center };
        start.Classes.Add("workflow-chip");
        // BindClass adds the "auto" class while IsAutoStart is true and removes it when false, so
        // styles can mark auto-starting workflows.
        start.BindClass("auto", new Binding("IsAutoStart"), null!);
        // The chip is hidden when the row has no run settings and disabled when it has them but
        // they cannot be changed.
        start.Bind(IsVisibleProperty, new Binding("HasRunSettings"));
        start.Bind(IsEnabledProperty, new Binding("CanChangeRunSettings"));
        start.Bind(ToolTip.TipProperty, new Binding("StartTooltip"));
        start.Bind(AutomationProperties.NameProperty, new Binding("StartLabel"));
        start.Bind(Button.CommandProperty, LibraryCommand("ToggleStartPolicyCommand"));
        start.Bind(Button.CommandParameterProperty, new Binding());
        // The start chip and the background switch both report their property changes to
        // OnRunSettingPropertyChanged.
        start.PropertyChanged += OnRunSettingPropertyChanged;
        chips.Children.Add(start);
        grid.Children.Add(chips);

        var backgroundPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(backgroundPanel, 3);
        // This uses the same HasRunSettings condition as the start chip, so the switch and the
        // chip appear and disappear together.
        backgroundPanel.Bind(IsVisibleProperty, new Binding("HasRunSettings"));
        ToolTip.SetTip(backgroundPanel, "Runs keep going without an open window; agent sessions stay attachable");
        var background = new CheckBox();
        background.Classes.Add("switch");
        // TwoWay writes the switch's state straight into the row's Background property, with no
        // command. CanChangeRunSettings only enables or disables the switch.
        background.Bind(CheckBox.IsCheckedProperty, new Binding("Background") { Mode = BindingMode.TwoWay });
        background.Bind(IsEnabledProperty, new Binding("CanChangeRunSettings"));
        background.PropertyChanged += OnRunSettingPropertyChanged;
        AutomationProperties.SetName(background, "Background");
        // This id is the same in every row; a client finds a row's switch by first finding the row
        // through RowAutomationId.
        AutomationProperties.SetAutomationId(background, "WorkflowBackgroundSwitch");
        backgroundPanel.Children.Add(background);
        var backgroundLabel = new TextBlock { Text = "Background", FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
        backgroundLabel.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMutedBrush"));
        backgroundPanel.Children.Add(backgroundLabel);
        grid.Children.Add(backgroundPanel);

        var actions = new Button { Content = new LucideIcon { Kind = LucideIconKind.Ellipsis, Size = 14 }, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(actions, 4);
        actions.Classes.Add("icon-flat");
        actions.Classes.Add("mini");
        ToolTip.SetTip(actions, "Workflow actions");
        AutomationProperties.SetName(actions, "Workflow actions");
        AutomationProperties.SetAutomationId(actions, "WorkflowActionsButton");
        var menu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight };
        // passRow true binds the row as the command parameter. Open folder passes false, so
        // OpenFolderCommand receives no parameter.
        menu.Items.Add(BuildRowMenuItem("Run now", "RunNowCommand", null, true));
        menu.Items.Add(BuildRowMenuItem("Duplicate", "DuplicateCommand", "CanDuplicate", true));
        menu.Items.Add(BuildRowMenuItem("Edit with assistant", "EditWithAssistantCommand", "CanEditWithAssistant", true));
        menu.Items.Add(BuildRowMenuItem("Open in default editor", "OpenInDefaultEditorCommand", "CanOpenInEditor", true));
        menu.Items.Add(BuildRowMenuItem("Open folder", "OpenFolderCommand", null, false));
        var separator = new Separator();
        // The separator follows CanDelete like the Delete item, so the menu never ends with a bare
        // separator.
        separator.Bind(IsVisibleProperty, new Binding("CanDelete"));
        menu.Items.Add(separator);
        var delete = BuildRowMenuItem("Delete…", "DeleteCommand", "CanDelete", true);
        delete.Classes.Add("danger");
        menu.Items.Add(delete);
        actions.Flyout = menu;
        grid.Children.Add(actions);

        return row;
    }

    /// <summary>
    /// Builds a badge whose text, visibility and tone come from the three paths given. The tone
    /// value goes through the converter three times, with "tint-bg", "tint-border" and "tint-text"
    /// for fill, edge and text. The method is static, so the converter is passed in rather than
    /// looked up.
    /// </summary>
    private static Border BuildBadge(string textPath, string visiblePath, string tonePath, IValueConverter? tone)
    {
        var badge = new Border();
        badge.Classes.Add("workflow-badge");
        badge.Bind(IsVisibleProperty, new Binding(visiblePath));
        badge.Bind(Border.BackgroundProperty, new Binding(tonePath) { Converter = tone, ConverterParameter = "tint-bg" });
        badge.Bind(Border.BorderBrushProperty, new Binding(tonePath) { Converter = tone, ConverterParameter = "tint-border" });
        var label = BuildBoundText(textPath);
        label.Bind(TextBlock.ForegroundProperty, new Binding(tonePath) { Converter = tone, ConverterParameter = "tint-text" });
        badge.Child = label;
        return badge;
    }

    /// <summary>A row menu entry; the flyout's items take the row as their DataContext, so the
    /// command is read from this view's DataContext.</summary>
    private MenuItem BuildRowMenuItem(string header, string command, string? visiblePath, bool passRow)
    {
        // Items with a null visiblePath carry no visibility binding and always show.
        var item = new MenuItem { Header = header };
        if (visiblePath is not null)
            item.Bind(IsVisibleProperty, new Binding(visiblePath));
        item.Bind(MenuItem.CommandProperty, LibraryCommand(command));
        if (passRow)
            item.Bind(MenuItem.CommandParameterProperty, new Binding());
        return item;
    }
}
