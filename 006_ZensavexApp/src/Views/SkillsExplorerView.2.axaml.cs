/*
 * Builds, in code, the controls for a skill row and a path row. Each static builder returns a new
 * control tree on every call. The tree holds no data of its own: each value is bound by property
 * name to the data context the control receives. Brushes and the mono font are bound through
 * resource observables, so they follow resource changes rather than being read once. The skill row
 * puts its title parts into a TrimOrderPanel, and attaches a trim order and a floor to the name
 * and the scope badge.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Zensavex.App.Controls;
using Zensavex.App.ViewModels;
using Path = Avalonia.Controls.Shapes.Path;

namespace Zensavex.App.Views;

public partial class SkillsExplorerView : UserControl
{
    public SkillsExplorerView()
    {
        InitializeComponent();
    }

    // Row layout for a single skill: title line with badges, then an optional description.
    internal static Control BuildSkillRow()
    {
        // A vertical stack, with the title line on top and the description below it.
        var row = new StackPanel
        {
            Spacing = 3,
            Margin = new Thickness(4, 3, 4, 3)
        };

        var titleLine = new TrimOrderPanel
        {
            Name = "SkillRowTitleLine",
            Spacing = 7
        };

        var icon = new Path
        {
            Width = 13,
            Height = 13,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The icon's geometry comes from Icon. The icon is hidden when Icon is null, and its fill
        // uses the dim text brush.
        icon.Bind(Path.DataProperty, new Binding("Icon"));
        icon.Bind(Shape.FillProperty, icon.GetResourceObservable("TextDimBrush"));
        icon.Bind(Visual.IsVisibleProperty, new Binding("Icon") { Converter = ObjectConverters.IsNotNull });
        titleLine.Children.Add(icon);

        var name = new TextBlock
        {
            Name = "SkillRowName",
            FontSize = 12.5,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.Bind(TextBlock.ForegroundProperty, name.GetResourceObservable("TextPrimaryBrush"));
        // The name gets trim order 1 with floor 48, and the scope badge gets order 2 with floor
        // 80. The command and warning badges set neither value.
        TrimOrderPanel.SetTrimOrder(name, 1);
        TrimOrderPanel.SetFloor(name, 48);
        titleLine.Children.Add(name);

        var scopeBadge = new Border
        {
            Name = "SkillRowScopeBadge",
            VerticalAlignment = VerticalAlignment.Center
        };
        scopeBadge.Classes.Add("mono-badge");
        TrimOrderPanel.SetTrimOrder(scopeBadge, 2);
        TrimOrderPanel.SetFloor(scopeBadge, 80);
        var scopeText = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        scopeText.Bind(TextBlock.TextProperty, new Binding("ScopeLabel"));
        scopeBadge.Child = scopeText;
        titleLine.Children.Add(scopeBadge);

        var commandBadge = new Border
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        commandBadge.Classes.Add("mono-badge");
        // IsCommand is bound straight to visibility, so the fixed "command" label shows only when
        // it is true.
        commandBadge.Bind(Visual.IsVisibleProperty, new Binding("IsCommand"));
        commandBadge.Child = new TextBlock { Text = "command" };
        titleLine.Children.Add(commandBadge);

        var warningBadge = new Border
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        warningBadge.Classes.Add("mono-badge");
        warningBadge.Bind(Visual.IsVisibleProperty, new Binding("Warning") { Converter = ObjectConverters.IsNotNull });
        var warningText = new TextBlock();
        warningText.Bind(TextBlock.TextProperty, new Binding("Warning"));
        warningText.Bind(TextBlock.ForegroundProperty, warningText.GetResourceObservable("WarningTextBrush"));
        warningBadge.Child = warningText;
        titleLine.Children.Add(warningBadge);

        row.Children.Add(titleLine);

        var description = new TextBlock
        {
            FontSize = 11.5,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(20, 0, 0, 0)
        };
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        description.Bind(TextBlock.ForegroundProperty, description.GetResourceObservable("TextDimBrush"));
        description.Bind(Visual.IsVisibleProperty, new Binding("Description") { Converter = ObjectConverters.IsNotNull });
        row.Children.Add(description);

        return row;
    }

    // Row layout for a file path, with the full path as tooltip.
    internal static Control BuildPathRow()
    {
        var text = new TextBlock
        {
            FontSize = 11.5,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        text.Bind(TextBlock.TextProperty, new Binding("DisplayPath"));
        text.Bind(TextBlock.FontFamilyProperty, text.GetResourceObservable("MonoFontFamily"));
        // DisplayPath may be trimmed with an ellipsis, so the tooltip keeps FullPath readable.
        text.Bind(ToolTip.TipProperty, new Binding("FullPath"));
        text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("TextSecondaryBrush"));
        return text;
    }
}
