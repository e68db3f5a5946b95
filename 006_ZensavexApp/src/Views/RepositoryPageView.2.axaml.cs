using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Zensavex.App.Converters;
using Zensavex.App.ViewModels;
using Zensavex.App.ViewModels.Features;
using Zensavex.App.Views.Chrome;
using Lucide.Avalonia;
using GitStateChangeReason = Zensavex.App.ViewModels.Features.GitStateChangeReason;


namespace Zensavex.App.Views;

// =============================================================================
// REPOSITORY PAGE VIEW
// =============================================================================
//
// Layer: Views — the repository's desktop home.
// =============================================================================

public partial class RepositoryPageView : UserControl
{
    /// <summary>
    /// The icon is picked by its numeric enum value, so if the enum is renumbered a different icon
    /// appears here with no build error.
    /// </summary>
    private const LucideIconKind ActivityCardIconKind = (LucideIconKind)746;

    public RepositoryPageView()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Card for one activity entry: an icon, a number, a trimmed title with a tooltip, a detail line and
    /// a row with the checks badge and a state badge.
    /// </summary>
    private static Control BuildActivityCard()
    {
        var card = new Border { Padding = new Thickness(12, 10, 12, 10) };
        card.Classes.Add("inner-panel");

        var stack = new StackPanel { Spacing = 5 };
        card.Child = stack;

        // The number and icon columns size to their content and the title takes whatever width
        // remains, which is what lets its ellipsis trimming take effect.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*") };
        stack.Children.Add(header);

        var icon = new LucideIcon
        {
            Kind = ActivityCardIconKind,
            Size = 13,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(icon, 0);
        // Brushes come from resource observables rather than a one-time lookup, so the card picks
        // up theme changes while it stays on screen.
        icon.Bind(LucideIcon.ForegroundProperty, icon.GetResourceObservable("AccentBrush"));
        header.Children.Add(icon);

        var number = new TextBlock
        {
            FontSize = 10.5,
            Margin = new Thickness(7, 0, 7, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        number.Classes.Add("mono");
        Grid.SetColumn(number, 1);
        // These paths resolve against each card's DataContext by name, so a renamed item property
        // leaves the field blank at runtime rather than failing the build.
        number.Bind(TextBlock.TextProperty, new Binding("NumberLabel"));
        number.Bind(TextBlock.ForegroundProperty, number.GetResourceObservable("TextMutedBrush"));
        header.Children.Add(number);

        var title = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(title, 2);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("TextPrimaryBrush"));
        // The tooltip repeats the title because the visible text may be cut short by the ellipsis.
        title.Bind(ToolTip.TipProperty, new Binding("Title"));
        header.Children.Add(title);

        var detail = new TextBlock
        {
            FontSize = 10.5,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        detail.Classes.Add("mono");
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detail.Bind(TextBlock.ForegroundProperty, detail.GetResourceObservable("TextFaintBrush"));
        stack.Children.Add(detail);

        var badges = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        stack.Children.Add(badges);

        var checksBadge = new Border { Padding = new Thickness(7, 1.5, 7, 1.5) };
        checksBadge.Classes.Add("mono-badge");
        // The checks badge is shown only when HasChecks is true, so an entry without checks shows
        // the state badge alone.
        checksBadge.Bind(Visual.IsVisibleProperty, new Binding("HasChecks"));
        checksBadge.Bind(ToolTip.TipProperty, new Binding("ChecksTooltip"));
        badges.Children.Add(checksBadge);

        var checksRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        checksBadge.Child = checksRow;

        var checksGlyph = new TextBlock { FontSize = 10 };
        checksGlyph.Bind(TextBlock.TextProperty, new Binding("ChecksGlyph"));
        // The item supplies a resource key rather than a brush, and the converter turns that key
        // into the colour for the glyph.
        checksGlyph.Bind(TextBlock.ForegroundProperty, new Binding("ChecksBrushKey") { Converter = new BrushKeyConverter() });
        checksRow.Children.Add(checksGlyph);

        // Only this label is fixed text; the glyph beside it and the tooltip come from the item.
        var checksLabel = new TextBlock { Text = "Checks", FontSize = 10 };
        checksLabel.Bind(TextBlock.ForegroundProperty, checksLabel.GetResourceObservable("TextDimBrush"));
        checksRow.Children.Add(checksLabel);

        var stateBadge = new Border { Padding = new Thickness(7, 1.5, 7, 1.5) };
        stateBadge.Classes.Add("mono-badge");
        badges.Children.Add(stateBadge);

        var stateLabel = new TextBlock { FontSize = 10 };
        stateLabel.Bind(TextBlock.TextProperty, new Binding("StateLabel"));
        stateLabel.Bind(TextBlock.ForegroundProperty, stateLabel.GetResourceObservable("TextDimBrush"));
        stateBadge.Child = stateLabel;

        return card;
    }

    /// <summary>
    /// Panel that stacks the activity cards six pixels apart.
    /// </summary>
    private static Panel BuildActivityItemsPanel()
    {
        var panel = new StackPanel();
        // The spacing is set at template priority rather than as a local value, so a local
        // assignment or an animation can still replace it.
        panel.SetValue(StackPanel.SpacingProperty, 6d, BindingPriority.Template);
        return panel;
    }
}

/// <summary>
/// Whether the commit surface's branch pill reads as a quiet plain link rather than a bordered chip.  The
/// pill keeps its chip whenever there's a real branch to pick; it drops the border only in a genuinely
/// detached state there is no branch to name (
/// <see cref="RepositoryViewModel.IsDetachedHead"/>). A pure binding helper, so it lives with the other
/// converters.
/// </summary>
public class DetachedBranchPillConverter : Avalonia.Data.Converters.IValueConverter
{
    /// <summary>
    /// The converter holds no state, so a single shared instance serves every binding.
    /// </summary>
    public static readonly DetachedBranchPillConverter Instance = new();

    /// <summary>
    /// True for the plain-link presentation — detached HEAD, where the pill is an inert locator
    /// rather than a switcher. An attached branch, or a benign unborn/blank state, keeps the
    /// bordered chip.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value is string branch && branch.StartsWith(RepositoryViewModel.DetachedHeadPrefix, StringComparison.Ordinal);

    /// <summary>
    /// The binding is meant to be one-way; converting back always gives null.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => null;
}
