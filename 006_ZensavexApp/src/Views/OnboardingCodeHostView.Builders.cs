/*
 * Builds, in code, pieces of the code-host onboarding page. It provides a data template that draws
 * each host tile as brand glyph, name and status, a blue focus ring for tiles, and a three-column
 * row for each found account. Every control binds by property name to its view model, so text,
 * visibility and enabled state follow the view model with no code here.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Zensavex.App.Converters;
using Zensavex.App.ViewModels;
using Zensavex.App.ViewModels.Onboarding;

namespace Zensavex.App.Views;

// Written from their callers in OnboardingCodeHostView.axaml.cs, which builds the page in code: the
// shared host tile template, the tiles' focus adorner and one row of the found-accounts list.
public partial class OnboardingCodeHostView
{
    /// <summary>The "HostTile" template every host tile renders its <see cref="CodeHostTileViewModel"/> with.</summary>
    private static IDataTemplate CreateHostTileTemplate() => new FuncDataTemplate<CodeHostTileViewModel>((_, _) =>
    {
        // Glyph, name and status are stacked and centered so they line up under each other inside
        // the tile.
        var panel = new StackPanel { Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center };

        var glyph = new Avalonia.Controls.Shapes.Path { Width = 18, Height = 18, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center };
        // Both the path geometry and its fill come from the tile's Kind through converters, so one
        // template draws every host's logo in its own colour.
        glyph.Bind(Avalonia.Controls.Shapes.Path.DataProperty, new Binding("Kind") { Converter = new BrandGeometryConverter() });
        glyph.Bind(Shape.FillProperty, new Binding("Kind") { Converter = new BrandBrushConverter() });
        panel.Children.Add(glyph);

        var name = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center };
        name.Classes.Add("onboarding-host-name");
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        panel.Children.Add(name);

        // Status is trimmed with an ellipsis rather than wrapped, so a long status stays on one
        // line.
        var status = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        status.Classes.Add("onboarding-host-status");
        status.Bind(TextBlock.TextProperty, new Binding("TileStatus"));
        panel.Children.Add(status);

        return panel;
    });

    /// <summary>The keyboard focus ring drawn around a host tile.</summary>
    private static Control CreateTileFocusAdorner() => new Border
    {
        BorderThickness = new Thickness(2),
        CornerRadius = new CornerRadius(8),
        Margin = new Thickness(-2),
        BorderBrush = Brushes.DodgerBlue,
    };

    /// <summary>One found sign-in: its checkbox, who and where, the note or error, and the organization field.</summary>
    private static Control CreateFoundAccountRow()
    {
        // Three columns: the checkbox sized to content, the text taking the remaining width, and
        // the state area sized to content on the right.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 10, Margin = new Thickness(0, 4) };

        var check = new CheckBox { VerticalAlignment = VerticalAlignment.Top };
        // The checkbox shows and is enabled only as ShowCheckBox and CanCheck say; its accessible
        // name reuses Title so screen readers announce which account it selects.
        check.Bind(CheckBox.IsCheckedProperty, new Binding(nameof(FoundAccountRowViewModel.IsChecked)));
        check.Bind(Visual.IsVisibleProperty, new Binding(nameof(FoundAccountRowViewModel.ShowCheckBox)));
        check.Bind(Avalonia.Input.InputElement.IsEnabledProperty, new Binding(nameof(FoundAccountRowViewModel.CanCheck)));
        check.Bind(AutomationProperties.NameProperty, new Binding(nameof(FoundAccountRowViewModel.Title)));
        row.Children.Add(check);

        var text = new StackPanel { Spacing = 2 };
        Grid.SetColumn(text, 1);
        var title = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        title.Classes.Add("onboarding-host-name");
        title.Bind(TextBlock.TextProperty, new Binding(nameof(FoundAccountRowViewModel.Title)));
        text.Children.Add(title);
        var detail = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        detail.Classes.Add("onboarding-host-status");
        detail.Bind(TextBlock.TextProperty, new Binding(nameof(FoundAccountRowViewModel.Detail)));
        text.Children.Add(detail);
        var note = new TextBlock { TextWrapping = TextWrapping.Wrap };
        note.Classes.Add("onboarding-host-note");
        note.Bind(TextBlock.TextProperty, new Binding(nameof(FoundAccountRowViewModel.Note)));
        note.Bind(Visual.IsVisibleProperty, new Binding(nameof(FoundAccountRowViewModel.HasNote)));
        text.Children.Add(note);
        // The organization field binds two-way so typed text flows back to OrganizationUrl, and it
        // appears only while NeedsOrganization is true; the watermark shows the expected URL
        // shape.
        var organization = new TextBox { Watermark = "https://dev.azure.com/your-org", Margin = new Thickness(0, 4, 0, 0) };
        organization.Classes.Add("field");
        organization.Bind(TextBox.TextProperty, new Binding(nameof(FoundAccountRowViewModel.OrganizationUrl)) { Mode = BindingMode.TwoWay });
        organization.Bind(Visual.IsVisibleProperty, new Binding(nameof(FoundAccountRowViewModel.NeedsOrganization)));
        AutomationProperties.SetName(organization, "Azure DevOps organization");
        text.Children.Add(organization);
        // The error reuses the note style plus an error class, so styles can tint it while it
        // keeps the note's wrapping and layout.
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap };
        error.Classes.Add("onboarding-host-note");
        error.Classes.Add("error");
        error.Bind(TextBlock.TextProperty, new Binding(nameof(FoundAccountRowViewModel.Error)));
        error.Bind(Visual.IsVisibleProperty, new Binding(nameof(FoundAccountRowViewModel.HasError)));
        text.Children.Add(error);
        row.Children.Add(text);

        // The right column stacks a Connected label, a Connecting label and a Connect button; each
        // shows only while its own bound flag is true, so the view model decides which of them
        // appear.
        var state = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(state, 2);
        var connected = new TextBlock { Text = "Connected" };
        connected.Classes.Add("onboarding-host-status");
        connected.Classes.Add("connected");
        connected.Bind(Visual.IsVisibleProperty, new Binding(nameof(FoundAccountRowViewModel.IsConnected)));
        state.Children.Add(connected);
        var connecting = new TextBlock { Text = "Connecting…" };
        connecting.Classes.Add("onboarding-host-status");
        connecting.Bind(Visual.IsVisibleProperty, new Binding(nameof(FoundAccountRowViewModel.IsConnecting)));
        state.Children.Add(connecting);
        var connect = new Button { Content = "Connect" };
        connect.Classes.Add("outline");
        connect.Bind(Visual.IsVisibleProperty, new Binding(nameof(FoundAccountRowViewModel.ShowConnectButton)));
        // The button runs the row's ConnectCommand, so the connection work and its state changes
        // stay in the view model.
        connect.Bind(Button.CommandProperty, new Binding(nameof(FoundAccountRowViewModel.ConnectCommand)));
        state.Children.Add(connect);
        row.Children.Add(state);

        return row;
    }
}
