/*
 * Builds the not-yet-connected provider row entirely in code, with no XAML template. Each element
 * binds by path to the row's data context, so that object must expose the properties named here
 * (IsConnected, Brand, CanConnect, ConnectCommand, DisplayName, Warning, OrganizationUrl,
 * IsConnecting, ErrorMessage and their Has/Needs flags). The converters are markup extensions, so
 * they are turned into IValueConverter instances by calling ProvideValue with the caller's
 * services. Visibility of the row and of its sub-elements is driven entirely by boolean bindings.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Zensavex.App.Converters;

namespace Zensavex.App.Views;

/// <summary>
/// Settings → Integrations. Renders every registered connection provider
/// generically from its Descriptor metadata.
/// </summary>
public partial class IntegrationsSettingsView : UserControl
{
    /// <summary>
    /// Builds the row shown for a provider that is not connected yet:
    /// brand badge, connect button, and the name/description/status stack.
    /// </summary>
    private static Control BuildProviderRow(IServiceProvider services)
    {
        var row = new DockPanel { Margin = new Thickness(14, 8, 14, 8) };
        // The leading "!" negates the bound value, so the row hides itself as soon as IsConnected
        // becomes true.
        row.Bind(Visual.IsVisibleProperty, new Binding("!IsConnected"));

        var badge = new Border { VerticalAlignment = VerticalAlignment.Top };
        row.Children.Add(badge);
        DockPanel.SetDock(badge, Dock.Left);
        badge.Classes.Add("settings-tile");
        // The "tile" parameter makes the shared brand converter return a tile background. The icon
        // fill below uses the same converter with no parameter.
        badge.Bind(Border.BackgroundProperty, new Binding("Brand")
        {
            Converter = (IValueConverter)new BrandBrushConverter().ProvideValue(services),
            ConverterParameter = "tile",
        });

        var icon = new Path
        {
            Width = 15,
            Height = 15,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        badge.Child = icon;
        // The same Brand value feeds both the icon's geometry and its fill, so one property change
        // updates shape and colour together.
        icon.Bind(Path.DataProperty, new Binding("Brand")
        {
            Converter = (IValueConverter)new BrandGeometryConverter().ProvideValue(services),
        });
        icon.Bind(Shape.FillProperty, new Binding("Brand")
        {
            Converter = (IValueConverter)new BrandBrushConverter().ProvideValue(services),
        });

        var connect = new Button
        {
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(12, 2, 0, 0),
            Content = "Connect",
        };
        // The button must be added and docked right before the details panel is added, so that it
        // keeps its place at the edge.
        row.Children.Add(connect);
        DockPanel.SetDock(connect, Dock.Right);
        connect.Classes.Add("outline");
        connect.Classes.Add("row-button");
        connect.Bind(Visual.IsVisibleProperty, new Binding("CanConnect"));
        connect.Bind(Button.CommandProperty, new Binding("ConnectCommand"));
        // StringFormat gives each button a distinct accessible name, e.g. DisplayName "Mail"
        // yields "Connect Mail".
        connect.Bind(AutomationProperties.NameProperty, new Binding("DisplayName") { StringFormat = "Connect {0}" });

        var details = new StackPanel
        {
            Margin = new Thickness(12, 0, 0, 0),
            Spacing = 3,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The details panel is added last and not docked, so the DockPanel's default last-child
        // fill lets it take the width between badge and button.
        row.Children.Add(details);

        var title = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        details.Children.Add(title);
        title.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        title.Classes.Add("settings-tile-title");

        var subtitle = new TextBlock();
        details.Children.Add(subtitle);
        subtitle.Bind(TextBlock.TextProperty, new Binding("Description"));
        subtitle.Classes.Add("provider-sub");

        var warning = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        details.Children.Add(warning);
        warning.Bind(TextBlock.TextProperty, new Binding("Warning"));
        // A resource observable is used, so the brush follows theme or resource changes instead of
        // being read once.
        warning.Bind(TextBlock.ForegroundProperty, warning.GetResourceObservable("WarningTextBrush"));
        warning.Bind(Visual.IsVisibleProperty, new Binding("HasWarning"));

        var organization = new TextBox
        {
            Margin = new Thickness(0, 4, 0, 0),
            Watermark = "https://dev.azure.com/your-org",
        };
        details.Children.Add(organization);
        organization.Classes.Add("field");
        organization.Bind(TextBox.TextProperty, new Binding("OrganizationUrl"));
        organization.Bind(Visual.IsVisibleProperty, new Binding("NeedsOrganizationUrl"));
        // The field is locked while IsConnecting is true, so the URL cannot change mid-attempt.
        organization.Bind(InputElement.IsEnabledProperty, new Binding("!IsConnecting"));
        AutomationProperties.SetName(organization, "Azure DevOps organization");

        var connecting = new TextBlock { Text = "Connecting…", FontSize = 12 };
        details.Children.Add(connecting);
        connecting.Bind(TextBlock.ForegroundProperty, connecting.GetResourceObservable("TextDimBrush"));
        connecting.Bind(Visual.IsVisibleProperty, new Binding("IsConnecting"));

        var error = new TextBlock { TextWrapping = TextWrapping.Wrap };
        details.Children.Add(error);
        error.Bind(TextBlock.TextProperty, new Binding("ErrorMessage"));
        error.Classes.Add("field-error");
        // The error text shows only while HasError is true, independent of the connecting
        // indicator above it.
        error.Bind(Visual.IsVisibleProperty, new Binding("HasError"));

        return row;
    }
}
