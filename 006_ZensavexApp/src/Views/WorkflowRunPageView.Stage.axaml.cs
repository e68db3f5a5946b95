/*
 * Builds a workflow run stage row entirely in code, so that each stage view model set as the
 * DataContext drives the row through bindings rather than through event handlers. BuildStage
 * creates a Border holding a header row and a details panel. The header row has an "open agent"
 * button and a toggle button whose content is laid out in docked panels. The details panel below
 * shows the stage's entries, each built by BuildStageEntry through an item template, or an
 * empty-state line. Shared converters are looked up once per call and reused across several
 * bindings, with a parameter choosing which brush variant each one produces.
 */
using System;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Lucide.Avalonia;
using Zensavex.App.Converters;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

/// <summary>
/// The workflow run page. Each stage renders as a row: an "open agent" button on the right,
/// and a header button (toggling the stage) carrying the chevron, the type tile (harness brand
/// mark or icon), the status badge / duration / count / state icon, and the type line + title.
/// Below the header, when expanded, the stage's recorded entries are listed beside a dashed
/// rail, or a "Nothing recorded here yet." line when there are none.
/// </summary>
public partial class WorkflowRunPageView : UserControl
{
    private Control BuildStage()
    {
        // The `as` casts give null when a resource is missing or is not a converter, and the
        // bindings that use it then pass the raw value through unconverted.
        var nodeBrush = this.FindResource("NodeBrush") as IValueConverter;
        var tone = this.FindResource("Tone") as IValueConverter;

        var stage = new Border();
        stage.Classes.Add("run-stage");
        // The "current" and "other" style classes are switched on and off by the stage's IsCurrent
        // and IsOther values, so styling can tell those stages apart.
        stage.BindClass("current", new Binding("IsCurrent"), null!);
        stage.BindClass("other", new Binding("IsOther"), null!);

        var body = new StackPanel();
        stage.Child = body;

        // Header row: the "open agent" button docked right, the stage header button filling the rest.
        var headerRow = new DockPanel();
        // DockPanel fills its remaining space with the last child added, so the right-docked
        // button must be added before the header button for the header to stretch across the rest
        // of the row.
        body.Children.Add(headerRow);

        var openAgent = new Button
        {
            Margin = new Thickness(0, 0, 10, 0),
            Padding = new Thickness(9, 0, 9, 0),
            Height = 24,
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center,
        };
        openAgent.Classes.Add("outline");
        DockPanel.SetDock(openAgent, Dock.Right);
        // The button is hidden entirely when the stage has no agent. Its label and command are
        // bound, so this code attaches no click handler.
        openAgent.Bind(Visual.IsVisibleProperty, new Binding("HasAgent"));
        openAgent.Bind(ContentControl.ContentProperty, new Binding("AgentLabel"));
        // A fixed automation id lets UI automation find this button, since its visible label
        // changes with AgentLabel.
        AutomationProperties.SetAutomationId(openAgent, "WorkflowRunOpenAgent");
        openAgent.Bind(Button.CommandProperty, new Binding("OpenAgentCommand"));
        headerRow.Children.Add(openAgent);

        var header = new Button();
        header.Classes.Add("run-stage-header");
        header.Bind(Button.CommandProperty, new Binding("ToggleCommand"));
        // The header's accessible name follows the stage Name because its content is a composite
        // of icons and text.
        header.Bind(AutomationProperties.NameProperty, new Binding("Name"));
        headerRow.Children.Add(header);

        var headerContent = new DockPanel();
        header.Content = headerContent;

        var chevron = new LucideIcon
        {
            Size = 12,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(chevron, Dock.Left);
        chevron.Bind(LucideIcon.KindProperty, new Binding("ExpandIcon"));
        // GetResourceObservable keeps following the resource, so the brush updates if the resource
        // changes after the row is built.
        chevron.Bind(LucideIcon.ForegroundProperty, chevron.GetResourceObservable("TextMutedBrush"));
        headerContent.Children.Add(chevron);

        // Type tile: the harness brand mark, or a plain icon tinted by the node type.
        var tile = new Border { Margin = new Thickness(0, 0, 10, 0) };
        tile.Classes.Add("run-tile");
        DockPanel.SetDock(tile, Dock.Left);
        // One converter supplies both tile brushes, and the parameter picks the variant, for
        // example "tile" for the fill and "tile-border" for the edge.
        tile.Bind(Border.BackgroundProperty, new Binding("AccentKey") { Converter = nodeBrush, ConverterParameter = "tile" });
        tile.Bind(Border.BorderBrushProperty, new Binding("AccentKey") { Converter = nodeBrush, ConverterParameter = "tile-border" });
        headerContent.Children.Add(tile);

        // A Panel stacks its children on top of each other, so the brand mark and the plain icon
        // share the tile's space, and their visibility bindings decide which one is shown.
        var tileContent = new Panel();
        tile.Child = tileContent;

        var brandMark = new Avalonia.Controls.Shapes.Path
        {
            Width = 12,
            Height = 12,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        brandMark.Bind(Visual.IsVisibleProperty, new Binding("HasHarnessMark"));
        // The geometry and the fill both come from HarnessKind through separate converters, so one
        // value sets both the shape and the colour of the brand mark.
        brandMark.Bind(Avalonia.Controls.Shapes.Path.DataProperty, new Binding("HarnessKind") { Converter = new HarnessBrandGeometryConverter() });
        brandMark.Bind(Shape.FillProperty, new Binding("HarnessKind") { Converter = new BrandBrushConverter() });
        tileContent.Children.Add(brandMark);

        var tileIcon = new LucideIcon { Size = 13 };
        tileIcon.Bind(LucideIcon.KindProperty, new Binding("Icon"));
        tileIcon.Bind(Visual.IsVisibleProperty, new Binding("HasPlainIcon"));
        tileIcon.Bind(LucideIcon.ForegroundProperty, new Binding("AccentKey") { Converter = nodeBrush });
        tileContent.Children.Add(tileIcon);

        // Right-hand meta: status badge, duration, count, state icon.
        var meta = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The meta strip docks right and is added before the titles, which keeps it pinned to the
        // edge while the titles take the leftover width.
        DockPanel.SetDock(meta, Dock.Right);
        headerContent.Children.Add(meta);

        var badge = new Border();
        badge.Classes.Add("run-badge");
        badge.Bind(Visual.IsVisibleProperty, new Binding("HasWaiting"));
        // All three badge brushes come from WaitingTone through the same Tone converter, with
        // "tint-bg", "tint-border" and "tint-text" choosing the variant.
        badge.Bind(Border.BackgroundProperty, new Binding("WaitingTone") { Converter = tone, ConverterParameter = "tint-bg" });
        badge.Bind(Border.BorderBrushProperty, new Binding("WaitingTone") { Converter = tone, ConverterParameter = "tint-border" });
        meta.Children.Add(badge);

        var badgeText = new TextBlock();
        badgeText.Bind(TextBlock.TextProperty, new Binding("WaitingText"));
        badgeText.Bind(TextBlock.ForegroundProperty, new Binding("WaitingTone") { Converter = tone, ConverterParameter = "tint-text" });
        badge.Child = badgeText;

        var duration = new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // This text shows VisitsText and is hidden when HasVisits is false, so no empty gap is
        // left in the horizontally spaced strip.
        duration.Bind(TextBlock.TextProperty, new Binding("VisitsText"));
        duration.Bind(Visual.IsVisibleProperty, new Binding("HasVisits"));
        duration.Bind(TextBlock.ForegroundProperty, duration.GetResourceObservable("TextFaintBrush"));
        meta.Children.Add(duration);

        var count = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        count.Bind(TextBlock.TextProperty, new Binding("StepsText"));
        count.Bind(Visual.IsVisibleProperty, new Binding("HasSteps"));
        count.Bind(TextBlock.ForegroundProperty, count.GetResourceObservable("TextMutedBrush"));
        meta.Children.Add(count);

        var stateIcon = new LucideIcon
        {
            Size = 14,
            VerticalAlignment = VerticalAlignment.Center,
        };
        stateIcon.Bind(LucideIcon.KindProperty, new Binding("StatusIcon"));
        stateIcon.Bind(ToolTip.TipProperty, new Binding("StatusText"));
        // With no ConverterParameter, the Tone converter produces its default brush for the status
        // tone.
        stateIcon.Bind(LucideIcon.ForegroundProperty, new Binding("StatusTone") { Converter = tone });
        meta.Children.Add(stateIcon);

        // Type line + title.
        var titles = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 0,
        };
        // The titles are added last to headerContent, so they fill the space between the
        // left-docked chevron and tile and the right-docked meta strip. Their CharacterEllipsis
        // trimming shortens long text instead of pushing the meta strip out.
        headerContent.Children.Add(titles);

        var typeLine = new TextBlock
        {
            FontSize = 9.5,
            FontWeight = FontWeight.Bold,
            LetterSpacing = 0.5,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        typeLine.Bind(TextBlock.TextProperty, new Binding("TypeLine"));
        typeLine.Bind(TextBlock.ForegroundProperty, new Binding("AccentKey") { Converter = nodeBrush, ConverterParameter = "type-line" });
        titles.Children.Add(typeLine);

        var title = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("TextPrimaryBrush"));
        titles.Children.Add(title);

        // Expanded body: the recorded entries beside a dashed rail, or an empty line.
        var details = new Panel { Margin = new Thickness(22, 0, 12, 10) };
        // The whole details panel follows IsExpanded, which the header's ToggleCommand is expected
        // to flip. The entries stay bound while the panel is collapsed.
        details.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
        body.Children.Add(details);

        var empty = new TextBlock
        {
            Text = "Nothing recorded here yet.",
            Margin = new Thickness(22, 2, 0, 0),
            FontSize = 11.5,
        };
        // The leading "!" negates HasEntries, so this line and the entries row below are never
        // visible together even though they overlap in the same Panel.
        empty.Bind(Visual.IsVisibleProperty, new Binding("!HasEntries"));
        empty.Bind(TextBlock.ForegroundProperty, empty.GetResourceObservable("TextFaintBrush"));
        details.Children.Add(empty);

        var entriesRow = new DockPanel();
        entriesRow.Bind(Visual.IsVisibleProperty, new Binding("HasEntries"));
        details.Children.Add(entriesRow);

        var rail = new Rectangle
        {
            Width = 1,
            Margin = new Thickness(0, 2, 14, 2),
            StrokeThickness = 1,
            StrokeDashArray = new AvaloniaList<double> { 2, 3 },
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        DockPanel.SetDock(rail, Dock.Left);
        rail.Bind(Shape.StrokeProperty, rail.GetResourceObservable("BorderBrush"));
        entriesRow.Children.Add(rail);

        var entries = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<WorkflowRunEntryViewModel>((_, _) => BuildStageEntry()),
        };
        entries.Bind(ItemsControl.ItemsSourceProperty, new Binding("Entries"));
        entriesRow.Children.Add(entries);

        return stage;
    }
}
