/*
 * Builds the setup panel's controls in code, alongside the layout that the constructor loads from
 * markup. Each builder creates its controls and binds their text and visibility by property name,
 * so the values come from whatever DataContext the built control inherits. Colours are bound
 * through resource observables so they can follow resource changes. The mono font, by contrast, is
 * read once, when the header is built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Zensavex.App.Views;

/// <summary>
/// The panel that walks the user through setting up a new workflow command.
/// </summary>
public partial class WorkflowSetupView : UserControl
{
    /// <summary>
    /// Loads the panel's layout.
    /// </summary>
    public WorkflowSetupView()
    {
        // Loads the layout that goes with this partial class, so its named parts exist once the
        // constructor returns.
        this.InitializeComponent();
    }

    /// <summary>
    /// Step header: a title with a badge on the right, followed by the step's
    /// selectable command line in the mono font.
    /// </summary>
    private static Control BuildStepHeader()
    {
        // Spacing 2 separates the title row from the command line, and the bottom margin of 6
        // separates the whole header from the content after it.
        var header = new StackPanel
        {
            Spacing = 2,
            Margin = new Thickness(0, 0, 0, 6)
        };

        var titleRow = new DockPanel();
        header.Children.Add(titleRow);

        // The badge is added before the title and docked right, so the title, as the DockPanel's
        // last child, fills the width left over and wraps within it.
        var badge = new Border();
        titleRow.Children.Add(badge);
        DockPanel.SetDock(badge, Dock.Right);
        badge.Classes.Add("tag");
        // A resource observable keeps the brush current if the resource is replaced, which a
        // one-time lookup would not.
        badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable("BadgeSurfaceBrush"));
        badge.Bind(Border.BorderBrushProperty, badge.GetResourceObservable("BadgeBorderBrush"));

        var badgeText = new TextBlock();
        badge.Child = badgeText;
        // These path bindings resolve against the inherited DataContext, so it must expose Badge,
        // Title and Command.
        badgeText.Bind(TextBlock.TextProperty, new Binding("Badge"));
        badgeText.Bind(TextBlock.ForegroundProperty, badgeText.GetResourceObservable("TextSecondaryBrush"));

        var title = new TextBlock();
        titleRow.Children.Add(title);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.FontSize = 12;
        title.FontWeight = FontWeight.SemiBold;
        title.TextWrapping = TextWrapping.Wrap;
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("TextPrimaryBrush"));

        var command = new SelectableTextBlock();
        header.Children.Add(command);
        command.Classes.Add("setup-cap");
        command.Bind(TextBlock.TextProperty, new Binding("Command"));
        // The font is looked up once. If there is no current application, or the resource is
        // missing or not a FontFamily, the default font stays.
        if (Application.Current?.FindResource("MonoFontFamily") is FontFamily monoFont)
        {
            command.FontFamily = monoFont;
        }
        command.FontSize = 11;

        return header;
    }

    /// <summary>
    /// Description row with a divider below it and, when present, an
    /// "EXAMPLE" badge, the selectable example and an optional accent label.
    /// </summary>
    private static Control BuildExampleRow()
    {
        var row = new Border();
        row.Bind(Border.BorderBrushProperty, row.GetResourceObservable("ListDividerBrush"));
        // Only the bottom edge has thickness, which draws the divider under each row.
        row.BorderThickness = new Thickness(0, 0, 0, 1);
        row.Padding = new Thickness(0, 6, 0, 6);

        var content = new StackPanel { Spacing = 3 };
        row.Child = content;

        var description = new TextBlock();
        content.Children.Add(description);
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        description.FontSize = 12;
        description.LineHeight = 17;
        description.TextWrapping = TextWrapping.Wrap;
        description.Bind(TextBlock.ForegroundProperty, description.GetResourceObservable("TextPrimaryBrush"));

        var exampleLine = new DockPanel();
        content.Children.Add(exampleLine);
        // When HasExample is false, this hides the whole line: the badge, the label and the
        // example.
        exampleLine.Bind(Visual.IsVisibleProperty, new Binding("HasExample"));

        var exampleBadge = new Border();
        exampleLine.Children.Add(exampleBadge);
        // The badge is docked left and the label right, and the example is added last, so it fills
        // the space between them and is cut with an ellipsis when too long.
        DockPanel.SetDock(exampleBadge, Dock.Left);
        exampleBadge.Classes.Add("setup-example");
        exampleBadge.Margin = new Thickness(0, 0, 6, 0);

        var exampleBadgeText = new TextBlock
        {
            Text = "EXAMPLE",
            FontSize = 9,
            FontWeight = FontWeight.Bold,
            LetterSpacing = 0.6,
            LineHeight = 14
        };
        exampleBadge.Child = exampleBadgeText;
        exampleBadgeText.Bind(TextBlock.ForegroundProperty, exampleBadgeText.GetResourceObservable("TextDimBrush"));

        var exampleLabel = new TextBlock();
        exampleLine.Children.Add(exampleLabel);
        DockPanel.SetDock(exampleLabel, Dock.Right);
        exampleLabel.Bind(TextBlock.TextProperty, new Binding("ExampleLabel"));
        exampleLabel.FontSize = 11;
        exampleLabel.Margin = new Thickness(8, 0, 0, 0);
        exampleLabel.VerticalAlignment = VerticalAlignment.Center;
        // The label has its own visibility flag, so an example can show without it.
        exampleLabel.Bind(Visual.IsVisibleProperty, new Binding("HasExampleLabel"));
        exampleLabel.Bind(TextBlock.ForegroundProperty, exampleLabel.GetResourceObservable("AccentLabelBrush"));

        var example = new SelectableTextBlock();
        exampleLine.Children.Add(example);
        example.Bind(TextBlock.TextProperty, new Binding("Example"));
        example.FontSize = 11.5;
        example.VerticalAlignment = VerticalAlignment.Center;
        example.TextTrimming = TextTrimming.CharacterEllipsis;
        example.Bind(TextBlock.ForegroundProperty, example.GetResourceObservable("WorkflowDataBrush"));

        return row;
    }

    /// <summary>
    /// Items panel that stacks the setup sections with a fixed gap.
    /// </summary>
    private static Panel BuildSectionPanel()
    {
        var panel = new StackPanel();
        // The gap is set at Template priority rather than as a local value, so a local value can
        // still override the 16-pixel spacing.
        panel.SetValue(StackPanel.SpacingProperty, 16d, BindingPriority.Template);
        return panel;
    }
}
