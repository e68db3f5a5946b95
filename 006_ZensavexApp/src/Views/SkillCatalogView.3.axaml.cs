/*
 * Builds, in code, the two data templates the skill catalog uses for its item lists. A catalog row
 * has a title line with the name, kind and trust badges and the version, then a description, then
 * a line with source and detail. A warning line shows the bound item itself as wrapped text. Text
 * bindings resolve against each item's data context, and the brushes are looked up as resources on
 * each control.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Zensavex.App.Controls;

namespace Zensavex.App.Views;

public partial class SkillCatalogView : UserControl
{
    /// <summary>
    /// The item argument is ignored: the row binds through its data context, and its named parts
    /// are registered in the template's name scope so they can be found by name.
    /// </summary>
    internal static readonly FuncDataTemplate<object> CatalogRowTemplate =
        new((_, scope) => BuildCatalogRow(scope));

    internal static readonly FuncDataTemplate<object> WarningLineTemplate =
        new((_, _) => BuildWarningLine());

    /// <summary>
    /// The resource observable resolves the key from the control's place in the tree and pushes new
    /// values when the resource changes, so the brush keeps following it rather than being read
    /// once.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string key)
    {
        control.Bind(property, control.GetResourceObservable(key));
    }

    private static Control BuildCatalogRow(INameScope scope)
    {
        var row = new StackPanel { Spacing = 3, Margin = new Thickness(4, 3, 4, 3) };

        // The name is stored on the control and also registered in the scope, because the row is
        // built in code rather than loaded from markup.
        var titleLine = new TrimOrderPanel { Name = "CatalogRowTitleLine", Spacing = 7 };
        scope.Register("CatalogRowTitleLine", titleLine);
        row.Children.Add(titleLine);

        var rowName = new TextBlock
        {
            Name = "CatalogRowName",
            FontSize = 12.5,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        scope.Register("CatalogRowName", rowName);
        rowName.Bind(TextBlock.TextProperty, new Binding("Name"));
        BindResource(rowName, TextBlock.ForegroundProperty, "TextPrimaryBrush");
        // Only the name gets trim values on the TrimOrderPanel (order 1, floor 48); the badges and
        // version set none.
        TrimOrderPanel.SetTrimOrder(rowName, 1);
        TrimOrderPanel.SetFloor(rowName, 48);
        titleLine.Children.Add(rowName);

        var kindBadge = new Border { Name = "CatalogRowKindBadge", VerticalAlignment = VerticalAlignment.Center };
        scope.Register("CatalogRowKindBadge", kindBadge);
        kindBadge.Classes.Add("mono-badge");
        var kindText = new TextBlock();
        kindBadge.Child = kindText;
        kindText.Bind(TextBlock.TextProperty, new Binding("KindLabel"));
        titleLine.Children.Add(kindBadge);

        var trustBadge = new Border { Name = "CatalogRowTrustBadge", VerticalAlignment = VerticalAlignment.Center };
        scope.Register("CatalogRowTrustBadge", trustBadge);
        trustBadge.Classes.Add("mono-badge");
        var trustText = new TextBlock();
        trustBadge.Child = trustText;
        trustText.Bind(TextBlock.TextProperty, new Binding("TrustLabel"));
        titleLine.Children.Add(trustBadge);

        var version = new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
        version.Bind(TextBlock.TextProperty, new Binding("Version"));
        BindResource(version, TextBlock.ForegroundProperty, "TextDimBrush");
        // IsNotNull hides the version only when it is null; an empty string still leaves the
        // TextBlock visible.
        version.Bind(Visual.IsVisibleProperty, new Binding("Version") { Converter = ObjectConverters.IsNotNull });
        titleLine.Children.Add(version);

        var description = new TextBlock { FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis };
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        BindResource(description, TextBlock.ForegroundProperty, "TextDimBrush");
        description.Bind(Visual.IsVisibleProperty, new Binding("Description") { Converter = ObjectConverters.IsNotNull });
        row.Children.Add(description);

        // The source label has no visibility binding, so this line always takes space, while the
        // detail collapses when null.
        var detailLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(detailLine);

        var source = new TextBlock { FontSize = 11 };
        source.Bind(TextBlock.TextProperty, new Binding("SourceLabel"));
        BindResource(source, TextBlock.ForegroundProperty, "TextMutedBrush");
        detailLine.Children.Add(source);

        var detail = new TextBlock { FontSize = 11 };
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        BindResource(detail, TextBlock.ForegroundProperty, "TextMutedBrush");
        detail.Bind(Visual.IsVisibleProperty, new Binding("Detail") { Converter = ObjectConverters.IsNotNull });
        detailLine.Children.Add(detail);

        return row;
    }

    private static Control BuildWarningLine()
    {
        var warning = new TextBlock
        {
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 1, 0, 1),
        };
        // A path-less Binding targets the data context itself, so each warning item is shown
        // directly as the text, for example a plain string.
        warning.Bind(TextBlock.TextProperty, new Binding());
        BindResource(warning, TextBlock.ForegroundProperty, "WarningTextBrush");
        return warning;
    }
}
