/*
 * Builds in code the visual tree for one workflow-run stage: a bordered card holding a clickable
 * header row and a collapsible details area listing entries. Every child takes its values by
 * binding to properties of the stage's data context, so the tree is built once and kept current by
 * those bindings. Brushes come from theme resources looked up by key, or from converters found by
 * resource key and given a parameter naming the variant to produce. Each entry row inside the
 * details area comes from BuildEntryView through an item template.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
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
using ShapePath = Avalonia.Controls.Shapes.Path;

namespace Zensavex.App.Views;

public partial class WorkflowRunPageView : UserControl
{
	public WorkflowRunPageView()
	{
		// Loads the paired markup into this instance, which brings in any resources it declares
		// for the FindResource lookups in ConvertedBinding.
		AvaloniaXamlLoader.Load(this);
	}

	/// <summary>
	/// The converter is looked up by key on this view each time a binding is made. If the key is
	/// missing or the resource is not an IValueConverter, the `as` cast yields null and the binding
	/// has no converter. The parameter picks a variant of the same source, such as "tile" versus
	/// "tile-border" for NodeKind.
	/// </summary>
	private Binding ConvertedBinding(string path, string converterKey, object? parameter = null) =>
		new(path)
		{
			Converter = this.FindResource(converterKey) as IValueConverter,
			ConverterParameter = parameter
		};

	/// <summary>
	/// Returns the root Border. The header DockPanel and the details Panel stack vertically inside
	/// it, and the details appear only while IsExpanded is true.
	/// </summary>
	private Control BuildStageView()
	{
		var stage = new Border();
		stage.Classes.Add("run-stage");
		// The "current" and "other" classes follow IsCurrent and IsOther, so styles can restyle
		// the card without rebuilding it.
		stage.BindClass("current", new Binding("IsCurrent"), null);
		stage.BindClass("other", new Binding("IsOther"), null);

		var body = new StackPanel();
		stage.Child = body;

		var header = new DockPanel();
		body.Children.Add(header);

		var openAgent = new Button
		{
			Margin = new Thickness(0, 0, 10, 0),
			Padding = new Thickness(9, 0, 9, 0),
			Height = 24,
			FontSize = 11.5,
			VerticalAlignment = VerticalAlignment.Center
		};
		// The agent button is docked right and added before the toggle, so the DockPanel gives it
		// space first. The toggle, added last, fills what remains.
		DockPanel.SetDock(openAgent, Dock.Right);
		openAgent.Classes.Add("outline");
		openAgent.Bind(IsVisibleProperty, new Binding("CanOpenAgent"));
		openAgent.Bind(ContentControl.ContentProperty, new Binding("OpenAgentLabel"));
		AutomationProperties.SetAutomationId(openAgent, "WorkflowRunOpenAgent");
		openAgent.Bind(Button.CommandProperty, new Binding("OpenAgentCommand"));
		header.Children.Add(openAgent);

		// The whole header row sits inside this button, so a click anywhere in the header except
		// the agent button runs ToggleCommand.
		var toggle = new Button();
		toggle.Classes.Add("run-stage-header");
		toggle.Bind(Button.CommandProperty, new Binding("ToggleCommand"));
		toggle.Bind(AutomationProperties.NameProperty, new Binding("Title"));
		header.Children.Add(toggle);

		var headerRow = new DockPanel();
		toggle.Content = headerRow;

		var chevron = new LucideIcon
		{
			Size = 12,
			Margin = new Thickness(0, 0, 8, 0),
			VerticalAlignment = VerticalAlignment.Center
		};
		DockPanel.SetDock(chevron, Dock.Left);
		chevron.Bind(LucideIcon.KindProperty, new Binding("ChevronIcon"));
		// GetResourceObservable re-reads the brush whenever the resource changes, for example on a
		// theme switch, instead of reading it once.
		chevron.Bind(LucideIcon.ForegroundProperty, chevron.GetResourceObservable("TextMutedBrush"));
		headerRow.Children.Add(chevron);

		var tile = new Border { Margin = new Thickness(0, 0, 10, 0) };
		DockPanel.SetDock(tile, Dock.Left);
		tile.Classes.Add("run-tile");
		tile.Bind(Border.BackgroundProperty, ConvertedBinding("NodeKind", "NodeBrush", "tile"));
		tile.Bind(Border.BorderBrushProperty, ConvertedBinding("NodeKind", "NodeBrush", "tile-border"));
		headerRow.Children.Add(tile);

		// The Panel stacks the brand path and nodeIcon in the same spot. HasBrand and ShowIcon
		// decide which one is shown.
		var glyph = new Panel();
		tile.Child = glyph;

		var brand = new ShapePath
		{
			Width = 12,
			Height = 12,
			Stretch = Stretch.Uniform,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center
		};
		brand.Bind(IsVisibleProperty, new Binding("HasBrand"));
		brand.Bind(ShapePath.DataProperty, new Binding("Brand") { Converter = new HarnessBrandGeometryConverter() });
		brand.Bind(Shape.FillProperty, new Binding("Brand") { Converter = new BrandBrushConverter() });
		glyph.Children.Add(brand);

		var nodeIcon = new LucideIcon { Size = 13 };
		nodeIcon.Bind(LucideIcon.KindProperty, new Binding("Icon"));
		nodeIcon.Bind(IsVisibleProperty, new Binding("ShowIcon"));
		nodeIcon.Bind(LucideIcon.ForegroundProperty, ConvertedBinding("NodeKind", "NodeBrush"));
		glyph.Children.Add(nodeIcon);

		var status = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 8,
			Margin = new Thickness(8, 0, 0, 0),
			VerticalAlignment = VerticalAlignment.Center
		};
		// Dock order in headerRow is chevron left, tile left, status right, and then titles fill
		// the rest. Adding titles last gives them only the leftover width, so their ellipsis
		// trimming applies there.
		DockPanel.SetDock(status, Dock.Right);
		headerRow.Children.Add(status);

		var badge = new Border();
		badge.Classes.Add("run-badge");
		badge.Bind(IsVisibleProperty, new Binding("HasStatus"));
		badge.Bind(Border.BackgroundProperty, ConvertedBinding("StatusTone", "Tone", "tint-bg"));
		badge.Bind(Border.BorderBrushProperty, ConvertedBinding("StatusTone", "Tone", "tint-border"));
		status.Children.Add(badge);

		var badgeText = new TextBlock();
		badgeText.Bind(TextBlock.TextProperty, new Binding("StatusLabel"));
		badgeText.Bind(TextBlock.ForegroundProperty, ConvertedBinding("StatusTone", "Tone", "tint-text"));
		badge.Child = badgeText;

		var duration = new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
		duration.Bind(TextBlock.TextProperty, new Binding("Duration"));
		duration.Bind(IsVisibleProperty, new Binding("HasDuration"));
		duration.Bind(TextBlock.ForegroundProperty, duration.GetResourceObservable("TextFaintBrush"));
		status.Children.Add(duration);

		var meta = new TextBlock
		{
			FontSize = 11,
			FontWeight = FontWeight.SemiBold,
			VerticalAlignment = VerticalAlignment.Center
		};
		meta.Bind(TextBlock.TextProperty, new Binding("Meta"));
		meta.Bind(IsVisibleProperty, new Binding("HasMeta"));
		meta.Bind(TextBlock.ForegroundProperty, meta.GetResourceObservable("TextMutedBrush"));
		status.Children.Add(meta);

		var stateIcon = new LucideIcon { Size = 14, VerticalAlignment = VerticalAlignment.Center };
		stateIcon.Bind(LucideIcon.KindProperty, new Binding("StateIcon"));
		stateIcon.Bind(ToolTip.TipProperty, new Binding("StateTooltip"));
		stateIcon.Bind(LucideIcon.ForegroundProperty, ConvertedBinding("StateTone", "Tone"));
		status.Children.Add(stateIcon);

		var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 0 };
		headerRow.Children.Add(titles);

		var typeLine = new TextBlock
		{
			FontSize = 9.5,
			FontWeight = FontWeight.Bold,
			LetterSpacing = 0.5,
			TextTrimming = TextTrimming.CharacterEllipsis
		};
		typeLine.Bind(TextBlock.TextProperty, new Binding("TypeLabel"));
		typeLine.Bind(TextBlock.ForegroundProperty, ConvertedBinding("NodeKind", "NodeBrush", "type-line"));
		titles.Children.Add(typeLine);

		var title = new TextBlock
		{
			FontSize = 13,
			FontWeight = FontWeight.SemiBold,
			TextTrimming = TextTrimming.CharacterEllipsis
		};
		title.Bind(TextBlock.TextProperty, new Binding("Title"));
		title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("TextPrimaryBrush"));
		titles.Children.Add(title);

		var details = new Panel { Margin = new Thickness(22, 0, 12, 10) };
		details.Bind(IsVisibleProperty, new Binding("IsExpanded"));
		body.Children.Add(details);

		var empty = new TextBlock
		{
			Text = "Nothing recorded here yet.",
			Margin = new Thickness(22, 2, 0, 0),
			FontSize = 11.5
		};
		// The "!" prefix negates HasEntries, so this placeholder and the entries DockPanel are
		// always opposites driven by one property.
		empty.Bind(IsVisibleProperty, new Binding("!HasEntries"));
		empty.Bind(TextBlock.ForegroundProperty, empty.GetResourceObservable("TextFaintBrush"));
		details.Children.Add(empty);

		var entries = new DockPanel();
		entries.Bind(IsVisibleProperty, new Binding("HasEntries"));
		details.Children.Add(entries);

		// The dash array is scaled by StrokeThickness, so at thickness 1 the rail draws 2 px
		// dashes separated by 3 px gaps.
		var rail = new Rectangle
		{
			Width = 1,
			Margin = new Thickness(0, 2, 14, 2),
			StrokeThickness = 1,
			StrokeDashArray = new AvaloniaList<double> { 2, 3 },
			VerticalAlignment = VerticalAlignment.Stretch
		};
		DockPanel.SetDock(rail, Dock.Left);
		rail.Bind(Shape.StrokeProperty, rail.GetResourceObservable("BorderBrush"));
		entries.Children.Add(rail);

		// The template ignores both arguments and calls BuildEntryView for each item, so every
		// entry gets its own tree. Its bindings resolve against that entry's
		// WorkflowRunEntryViewModel.
		var entryList = new ItemsControl
		{
			ItemTemplate = new FuncDataTemplate<WorkflowRunEntryViewModel>((_, _) => BuildEntryView())
		};
		entryList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Entries"));
		entries.Children.Add(entryList);

		return stage;
	}
}
