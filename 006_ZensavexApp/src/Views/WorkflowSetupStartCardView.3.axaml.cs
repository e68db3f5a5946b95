/*
 * Builds a start-template button in code and acknowledges its activation. The button binds its
 * accessibility name, automation id and command parameter to the template item, but takes its
 * command from the enclosing view's DataContext. Its content stacks a square tile above a title
 * and description; the tile shows either a dashed placeholder with a plus icon or a glyph tile. On
 * activation, AcknowledgeAsync may first write the template text to the clipboard, then sets
 * IsAcknowledged and clears it after a delay. m_AcknowledgeCts is shared across activations, so a
 * newer activation cancels an older pending reset.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Zensavex.App.ViewModels;
using Lucide.Avalonia;
using Zensavex.App.Views.Controls;

namespace Zensavex.App.Views;

/// <summary>
/// Start-card template button. Bound to <see cref="StartCardTemplateView"/>;
/// owns the dashed tile chrome the card-level pointer handlers used to
/// paint imperatively. The tile, border, and glyph each fade as one unit
/// — the chrome rules are resolved at the card seam through the _Authored
/// Theme.axaml block. The icon swaps to check for 1.5s after activation
/// (CodeBlockView's glyph-swap shape) as acknowledgement that the request
/// was sent; for the copy kind the clipboard write precedes it.
/// </summary>
public partial class WorkflowSetupStartCardView : UserControl
{
    /// <summary>
    /// Belongs to the newest acknowledgement; each activation replaces it, so only the latest run
    /// clears the flag.
    /// </summary>
    private CancellationTokenSource? m_AcknowledgeCts;

    public WorkflowSetupStartCardView()
    {
        InitializeComponent();
    }

    private void OnStartActivated(StartCardTemplateView template)
    {
        // Not awaited, so the handler returns at once while the acknowledgement runs.
        _ = AcknowledgeAsync(template);
    }

    private async Task AcknowledgeAsync(StartCardTemplateView template)
    {
        // Cancelling the previous source ends its delay early. Example: activations at 0s and 1s
        // cancel the first delay, so the flag stays true until the second delay ends.
        m_AcknowledgeCts?.Cancel();
        var cts = m_AcknowledgeCts = new CancellationTokenSource();
        var token = cts.Token;

        // Only copy kinds touch the clipboard; others go straight to acknowledgement.
        if (template.IsCopy)
        {
            var topLevel = TopLevel.GetTopLevel(this);
            try
            {
                var clipboard = topLevel?.Clipboard;
                // With no top level or no clipboard, nothing is written, but the acknowledgement
                // still shows.
                if (clipboard != null)
                    await clipboard.SetTextAsync(template.Text, token);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failed write returns before the flag is set, so no check appears.
                return;
            }
        }

        // A newer activation during the clipboard write cancels this run and leaves the flag to
        // that run.
        if (token.IsCancellationRequested)
            return;

        template.IsAcknowledged = true;
        try
        {
            await Task.Delay(CodeBlockView.ResultIconSwapMs, token);
        }
        catch (OperationCanceledException)
        {
            // A newer run owns the flag now, so this run must not clear it.
            return;
        }
        template.IsAcknowledged = false;
    }

    private Button BuildStartTemplateButton()
    {
        // The as-cast yields null if the resource is missing or is not a converter, leaving the
        // Glyph bindings unconverted.
        var trigger = this.FindResource("Trigger") as IValueConverter;

        var button = new Button();
        button.Classes.Add("start-template");
        button.Bind(AutomationProperties.NameProperty, new Binding("Title"));
        button.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));
        // The button's DataContext is the template item, so the command comes from the ancestor
        // view's DataContext.
        button.Bind(Button.CommandProperty, new Binding("DataContext.StartTemplateCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(WorkflowSetupStartCardView)
            }
        });
        // A path-less binding passes the template item itself as the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());

        var content = new StackPanel { Spacing = 8 };
        button.Content = content;

        // Panel overlays its children, so the placeholder parts and the glyph tile share one 28x28
        // square.
        var tileHost = new Panel
        {
            Width = 28,
            Height = 28,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        content.Children.Add(tileHost);

        var dashed = new Rectangle { RadiusX = 8, RadiusY = 8 };
        dashed.Classes.Add("dashed");
        // The dashed outline and plus icon follow IsPlaceholder, while the glyph tile follows the
        // separate HasGlyph flag.
        dashed.Bind(Visual.IsVisibleProperty, new Binding("IsPlaceholder"));
        // A resource observable keeps the stroke in step when the BorderSoftBrush resource
        // changes.
        dashed.Bind(Shape.StrokeProperty, dashed.GetResourceObservable("BorderSoftBrush"));
        tileHost.Children.Add(dashed);

        var placeholderIcon = new LucideIcon { Kind = LucideIconKind.Plus, Size = 14 };
        placeholderIcon.Bind(Visual.IsVisibleProperty, new Binding("IsPlaceholder"));
        placeholderIcon.Bind(LucideIcon.ForegroundProperty, placeholderIcon.GetResourceObservable("TextDimBrush"));
        tileHost.Children.Add(placeholderIcon);

        var tile = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1)
        };
        tile.Bind(Visual.IsVisibleProperty, new Binding("HasGlyph"));
        // The same converter serves the background and border here via the "tile" and
        // "tile-border" parameters, and the glyph foregrounds below with no parameter.
        tile.Bind(Border.BackgroundProperty, new Binding("Glyph")
        {
            Converter = trigger,
            ConverterParameter = "tile"
        });
        tile.Bind(Border.BorderBrushProperty, new Binding("Glyph")
        {
            Converter = trigger,
            ConverterParameter = "tile-border"
        });
        tileHost.Children.Add(tile);

        var glyphHost = new Panel();
        tile.Child = glyphHost;

        var glyphText = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        glyphText.Bind(TextBlock.TextProperty, new Binding("Glyph.Text"));
        // Text and icon overlay in glyphHost, each shown by its own flag.
        glyphText.Bind(Visual.IsVisibleProperty, new Binding("Glyph.HasText"));
        glyphText.Bind(TextBlock.ForegroundProperty, new Binding("Glyph") { Converter = trigger });
        glyphHost.Children.Add(glyphText);

        var glyphIcon = new LucideIcon { Size = 15 };
        glyphIcon.Bind(LucideIcon.KindProperty, new Binding("Glyph.Kind"));
        glyphIcon.Bind(Visual.IsVisibleProperty, new Binding("Glyph.HasIcon"));
        glyphIcon.Bind(LucideIcon.ForegroundProperty, new Binding("Glyph") { Converter = trigger });
        glyphHost.Children.Add(glyphIcon);

        var title = new TextBlock { TextWrapping = TextWrapping.Wrap };
        title.Classes.Add("start-h3");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        content.Children.Add(title);

        var description = new TextBlock
        {
            FontSize = 12,
            LineHeight = 17.5,
            TextWrapping = TextWrapping.Wrap
        };
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        description.Bind(TextBlock.ForegroundProperty, description.GetResourceObservable("TextDimBrush"));
        content.Children.Add(description);

        return button;
    }
}
