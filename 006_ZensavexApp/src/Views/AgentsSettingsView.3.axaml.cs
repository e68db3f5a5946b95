/*
 * Builds the visual tree for one agent row in code and provides a helper that binds a property to
 * a theme resource. BuildAgentRow creates a four-column grid and gives it its own name scope,
 * where it registers the named parts so they can be found within that row. Every binding without
 * an explicit Source resolves against the row's DataContext, which this code never sets. Which
 * parts are visible is decided by bindings: the brand geometry decides between mark and glyph,
 * boolean flags drive the status indicators and text lines, and the configure state decides which
 * chevron shows. Colors go through BindResource so they follow resource changes.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Zensavex.App.Controls;
using Zensavex.App.Converters;
using Lucide.Avalonia;
using Path = Avalonia.Controls.Shapes.Path;

namespace Zensavex.App.Views;

/// <summary>
/// The "Agents" settings tab. Each agent row shows a brand tile (the brand mark, or a glyph when no mark
/// exists), the agent's name, vendor and installed version, a sign-in status line with an inline link
/// button, the last known state or a sign-in error beneath it, a "Configure" pill and an enable switch.
/// </summary>
public partial class AgentsSettingsView : UserControl
{
    /// <summary>Builds one agent row; its named parts are registered in the row's own name scope.</summary>
    private static Control BuildAgentRow()
    {
        // Each call creates a fresh scope, so several rows can register the same part names
        // without sharing one scope.
        var scope = new NameScope();
        // The columns are a fixed 30-pixel tile, a star column where the details take the
        // remaining width, then auto-sized columns for the pill and the switch. The transparent
        // background lets the whole row area receive pointer input, which a null background would
        // not.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(30, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 12,
            Margin = new Thickness(14, 10, 14, 10),
            Background = Brushes.Transparent,
        };
        // Attaching the scope to the row makes name lookups from inside this row resolve against
        // the parts registered below.
        NameScope.SetNameScope(row, scope);

        // Brand tile: the brand mark when the harness has one, otherwise the glyph.
        var tile = new Border();
        tile.Classes.Add("settings-tile");
        // The tile background and the mark fill both come from Harness through
        // BrandBrushConverter. Only this binding passes the "tile" parameter.
        tile.Bind(Border.BackgroundProperty, new Binding("Harness") { Converter = new BrandBrushConverter(), ConverterParameter = "tile" });

        var brandMark = new Path
        {
            Name = "AgentBrandMark",
            Width = 16,
            Height = 16,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        scope.Register("AgentBrandMark", brandMark);
        // When the converter yields no geometry for a harness, Data stays null, and both
        // visibility bindings below depend on that.
        brandMark.Bind(Path.DataProperty, new Binding("Harness") { Converter = new HarnessBrandGeometryConverter() });
        brandMark.Bind(Shape.FillProperty, new Binding("Harness") { Converter = new BrandBrushConverter() });
        // This binding reads the mark's own Data rather than the view model, so visibility follows
        // the converted geometry. For example, a harness with geometry shows the mark, and a
        // harness without one hides it.
        brandMark.Bind(Visual.IsVisibleProperty, new Binding(nameof(Path.Data)) { Source = brandMark, Converter = ObjectConverters.IsNotNull });

        var glyph = new LucideIcon
        {
            Name = "AgentGlyph",
            Size = 15,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        scope.Register("AgentGlyph", glyph);
        glyph.Bind(LucideIcon.KindProperty, new Binding("Glyph"));
        glyph.Bind(LucideIcon.ForegroundProperty, new Binding("Harness") { Converter = new BrandBrushConverter() });
        // This is the inverse of the mark's visibility test on the same Data. Exactly one of mark
        // and glyph is visible, and the glyph, whose Kind comes from Glyph, appears only when no
        // geometry exists.
        glyph.Bind(Visual.IsVisibleProperty, new Binding(nameof(Path.Data)) { Source = brandMark, Converter = ObjectConverters.IsNull });

        // Both children sit in one Panel, so the visible one occupies the same centred spot in the
        // tile.
        tile.Child = new Panel { Children = { brandMark, glyph } };
        row.Children.Add(tile);

        // Name, vendor and version, with the status lines beneath.
        var details = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(details, 1);

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };

        var title = new TextBlock { VerticalAlignment = VerticalAlignment.Bottom };
        title.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        title.Classes.Add("settings-tile-title");
        header.Children.Add(title);

        var vendor = new TextBlock
        {
            Name = "AgentVendor",
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 1),
        };
        scope.Register("AgentVendor", vendor);
        vendor.Bind(TextBlock.TextProperty, new Binding("Vendor"));
        BindResource(vendor, TextBlock.ForegroundProperty, "TextDimBrush");
        // HasVendor and HasVersion hide these header parts when the view model reports no vendor
        // or version.
        vendor.Bind(Visual.IsVisibleProperty, new Binding("HasVendor"));
        header.Children.Add(vendor);

        var version = new TextBlock
        {
            Name = "AgentVersion",
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 1),
        };
        scope.Register("AgentVersion", version);
        version.Bind(TextBlock.TextProperty, new Binding("Version"));
        version.Classes.Add("agent-version");
        version.Bind(Visual.IsVisibleProperty, new Binding("HasVersion"));
        header.Children.Add(version);

        details.Children.Add(header);

        // The indicator is docked left, and the status line, as the last child, fills the
        // remaining width.
        var statusRow = new DockPanel { Margin = new Thickness(0, 3, 0, 0) };

        // A height of 16 matches the status line's LineHeight. With top alignment, the indicator
        // stays level with the first text line when the status wraps.
        var statusIndicator = new Panel
        {
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Height = 16,
        };
        DockPanel.SetDock(statusIndicator, Dock.Left);

        // All four indicators overlap in one Panel. Each one's visibility depends only on its own
        // flag: IsChecking, IsReady, NeedsAttention or HasWarning.
        var checkingGlyph = new LucideIcon
        {
            Kind = LucideIconKind.LoaderCircle,
            Size = 12,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
        checkingGlyph.Classes.Add("spinning");
        BindResource(checkingGlyph, LucideIcon.ForegroundProperty, "TextDimBrush");
        checkingGlyph.Bind(Visual.IsVisibleProperty, new Binding("IsChecking"));
        statusIndicator.Children.Add(checkingGlyph);

        var readyDot = new Ellipse
        {
            Width = 6,
            Height = 6,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
        BindResource(readyDot, Shape.FillProperty, "SuccessBrush");
        readyDot.Bind(Visual.IsVisibleProperty, new Binding("IsReady"));
        statusIndicator.Children.Add(readyDot);

        var attentionDot = new Ellipse
        {
            Width = 6,
            Height = 6,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
        BindResource(attentionDot, Shape.FillProperty, "WarningTextBrush");
        attentionDot.Bind(Visual.IsVisibleProperty, new Binding("NeedsAttention"));
        statusIndicator.Children.Add(attentionDot);

        var warningGlyph = new LucideIcon
        {
            Kind = LucideIconKind.TriangleAlert,
            Size = 13,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
        BindResource(warningGlyph, LucideIcon.ForegroundProperty, "WarningTextBrush");
        warningGlyph.Bind(Visual.IsVisibleProperty, new Binding("HasWarning"));
        statusIndicator.Children.Add(warningGlyph);

        statusRow.Children.Add(statusIndicator);

        // The status line is composed of inlines: StatusText, then StatusDetail in the dim brush,
        // then the link button, so all three flow and wrap as one paragraph.
        var statusLine = new TextBlock { Name = "AgentStatusLine", LineHeight = 16 };
        scope.Register("AgentStatusLine", statusLine);
        statusLine.Classes.Add("agent-status");
        // The "warning" class is present only while IsStatusWarning is true, so styles can restyle
        // the line without rebuilding it.
        statusLine.BindClass("warning", new Binding("IsStatusWarning"), null);
        statusLine.Bind(ToolTip.TipProperty, new Binding("StatusToolTip"));
        // The tooltip service is turned on only when StatusToolTip is non-null, so no empty
        // tooltip appears.
        statusLine.Bind(ToolTip.ServiceEnabledProperty, new Binding("StatusToolTip") { Converter = ObjectConverters.IsNotNull });

        var statusRun = new Run();
        statusRun.Bind(Run.TextProperty, new Binding("StatusText"));
        statusLine.Inlines.Add(statusRun);

        var detailRun = new Run();
        detailRun.Bind(Run.TextProperty, new Binding("StatusDetail"));
        BindResource(detailRun, TextElement.ForegroundProperty, "TextDimBrush");
        statusLine.Inlines.Add(detailRun);

        var statusLink = new Button { Name = "AgentStatusLink" };
        scope.Register("AgentStatusLink", statusLink);
        InlineLink.SetOnBaseline(statusLink, true);
        statusLink.Classes.Add("link");
        statusLink.Classes.Add("strong");
        statusLink.Bind(ContentControl.ContentProperty, new Binding("StatusLinkText"));
        statusLink.Bind(Button.CommandProperty, new Binding("OpenStatusLinkCommand"));
        statusLink.Bind(Visual.IsVisibleProperty, new Binding("HasStatusLink"));
        // InlineUIContainer embeds the button in the text flow, so the link follows the last word
        // of the status rather than sitting in its own column.
        statusLine.Inlines.Add(new InlineUIContainer(statusLink));

        statusRow.Children.Add(statusLine);
        details.Children.Add(statusRow);

        var lastKnown = new TextBlock { Name = "AgentLastKnown", Margin = new Thickness(19, 2, 0, 0) };
        scope.Register("AgentLastKnown", lastKnown);
        lastKnown.Classes.Add("agent-status");
        lastKnown.Bind(TextBlock.TextProperty, new Binding("LastKnownText"));
        lastKnown.Bind(Visual.IsVisibleProperty, new Binding("HasLastKnown"));
        details.Children.Add(lastKnown);

        // Unlike the status line, this text always carries the warning class, and HasSignInError
        // alone decides whether it shows.
        var signInError = new TextBlock { Name = "AgentSignInError", Margin = new Thickness(19, 2, 0, 0) };
        scope.Register("AgentSignInError", signInError);
        signInError.Classes.Add("agent-status");
        signInError.Classes.Add("warning");
        signInError.Bind(TextBlock.TextProperty, new Binding("SignInError"));
        signInError.Bind(Visual.IsVisibleProperty, new Binding("HasSignInError"));
        details.Children.Add(signInError);

        row.Children.Add(details);

        // "Configure" pill.
        var configurePill = new ToggleButton { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(configurePill, 2);
        configurePill.Classes.Add("configure-pill");
        // IsChecked binds two-way by default. Clicking the pill writes IsConfigureOpen, and
        // changes from the view model update the pill.
        configurePill.Bind(ToggleButton.IsCheckedProperty, new Binding("IsConfigureOpen"));
        configurePill.Bind(AutomationProperties.NameProperty, new Binding("ConfigureAutomationName"));

        var pillContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };

        var pillLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        pillLabel.Bind(TextBlock.TextProperty, new Binding("ConfigureLabel"));
        pillContent.Children.Add(pillLabel);

        var chevronClosed = new LucideIcon { Kind = LucideIconKind.ChevronDown, Size = 14 };
        // The "!" path negates IsConfigureOpen, so the down chevron shows while closed and the up
        // chevron while open, never both.
        chevronClosed.Bind(Visual.IsVisibleProperty, new Binding("!IsConfigureOpen"));
        var chevronOpen = new LucideIcon { Kind = LucideIconKind.ChevronUp, Size = 14 };
        chevronOpen.Bind(Visual.IsVisibleProperty, new Binding("IsConfigureOpen"));
        pillContent.Children.Add(new Panel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children = { chevronClosed, chevronOpen },
        });

        configurePill.Content = pillContent;
        row.Children.Add(configurePill);

        // Enable switch.
        var enableSwitch = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(enableSwitch, 3);
        enableSwitch.Classes.Add("switch");
        // The path "IsEnabled" resolves on the DataContext, so the switch reflects the agent's
        // enabled setting, not the control's own enabled state.
        enableSwitch.Bind(ToggleButton.IsCheckedProperty, new Binding("IsEnabled"));
        // CanToggle sets whether the switch accepts input, separately from its checked value. When
        // CanToggle is false, the switch still shows the agent's state but cannot change it.
        enableSwitch.Bind(InputElement.IsEnabledProperty, new Binding("CanToggle"));
        enableSwitch.Bind(AutomationProperties.NameProperty, new Binding("ToggleAutomationName"));
        row.Children.Add(enableSwitch);

        return row;
    }

    /// <summary>Binds <paramref name="property"/> to the resource <paramref name="key"/>, following its changes.</summary>
    private static void BindResource(StyledElement target, AvaloniaProperty property, string key)
    {
        // The resource observable supplies the current value and a new one whenever the resource
        // under the key changes, for example after a theme switch. A plain one-time lookup would
        // keep the old brush.
        target.Bind(property, target.GetResourceObservable(key));
    }
}
