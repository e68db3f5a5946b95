/*
 * Tracks which inbox row the pointer is over, cycles the filter mode when the chip is clicked, and
 * builds each inbox row's layout in code. A pointer-moved handler on the whole panel hit-tests the
 * list named "InboxList" and writes the row's view model into the panel view model's hovered item.
 * The hover and filter handlers act only when DataContext is an InboxPanelViewModel.
 * BuildInboxEntry creates controls whose bindings resolve against each row's own DataContext, with
 * colours drawn from theme resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Zensavex.App.Converters;
using Zensavex.App.Services;
using LiveMarkdown.Avalonia;

namespace Zensavex.App.Views;

public partial class InboxPanelView : UserControl
{
    public InboxPanelView()
    {
        InitializeComponent();
        // handledEventsToo: true keeps this handler running when the ListBox or buttons inside it
        // have already marked the pointer move handled; without it, hover would stop updating over
        // interactive children.
        AddHandler(PointerMovedEvent, OnPointerMoved, handledEventsToo: true);
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (DataContext is not InboxPanelViewModel vm)
        {
            return;
        }

        // Find which row the cursor is over via the rendered ListBoxItem
        // controls. Cheaper than tracking per-row enter/leave for every
        // entity — and works while the button is held for drag too.
        if (ItemsPresenterItemAt(e) is { DataContext: SyncEntityViewModel row })
        {
            // Hover is only ever set, never cleared, so moving over gaps or non-row areas leaves
            // the last row as the hovered one.
            vm.CurrentHoveredInboxItem = row;
        }
    }

    private global::Avalonia.Controls.ListBoxItem? ItemsPresenterItemAt(PointerEventArgs e)
    {
        if (this.FindControl<ItemsControl>("InboxList") is not { } list)
        {
            return null;
        }

        // Walk the visual tree from the pointer position down to find the
        // listbox item that contains it. This is resilient to layout
        // changes (banner / tooltip / etc.).
        var pos = e.GetPosition(this);
        // TranslatePoint gives null when the panel and list share no visual root, and the
        // panel-relative point is then used unchanged. InputHitTest returns the deepest element
        // hit, often a TextBlock inside the item, which is why an ancestor search follows.
        var hit = list.InputHitTest(this.TranslatePoint(pos, list) ?? pos);
        // Yields null when nothing is hit or the hit element is not inside a ListBoxItem, and the
        // caller then leaves hover untouched.
        return hit as global::Avalonia.Controls.ListBoxItem
            ?? (hit as global::Avalonia.Visual)?.FindAncestorOfType<global::Avalonia.Controls.ListBoxItem>();
    }

    // Filter chip click handler — cycles the mode tri-state.
    private void OnFilterModeButtonClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not InboxPanelViewModel vm)
        {
            return;
        }

        // Off → Include → Exclude → Off.
        vm.FilterMode = vm.FilterMode switch
        {
            FilterMode.Off => FilterMode.Include,
            FilterMode.Include => FilterMode.Exclude,
            _ => FilterMode.Off,
        };
    }

    // Inbox entry layout: avatar bubble on the left, card on the right with
    // a header line (title, time, resolved pill), subtitle and markdown body.
    private Control BuildInboxEntry()
    {
        // The as cast yields null if the resource is missing or is not an IValueConverter, and the
        // pill bindings below then run with no converter.
        var toneConverter = this.FindResource("Tone") as IValueConverter;

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 10,
        };

        var avatar = new Border
        {
            Width = 22,
            Height = 22,
            CornerRadius = new CornerRadius(11),
            VerticalAlignment = VerticalAlignment.Top,
        };
        Grid.SetColumn(avatar, 0);
        // GetResourceObservable keeps the brush following the resource, so a theme change
        // recolours the row without rebuilding it.
        avatar.Bind(Border.BackgroundProperty, avatar.GetResourceObservable("SurfaceRaisedBrush"));

        var initials = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        initials.Bind(TextBlock.TextProperty, new Binding("Initials"));
        initials.Bind(TextBlock.ForegroundProperty, initials.GetResourceObservable("TextSecondaryBrush"));
        avatar.Child = initials;
        grid.Children.Add(avatar);

        var card = new Border();
        Grid.SetColumn(card, 1);
        card.Classes.Add("entity-card");
        // Adds or removes the "highlight" class as IsHighlighted changes, so styles can target
        // highlighted cards.
        card.BindClass("highlight", new Binding("IsHighlighted"), null);

        var content = new StackPanel { Spacing = 4 };

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
        };

        var title = new TextBlock
        {
            FontSize = 12.5,
            FontWeight = FontWeight.SemiBold,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("TextPrimaryBrush"));
        header.Children.Add(title);

        var time = new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
        };
        time.Bind(TextBlock.TextProperty, new Binding("Timestamp"));
        time.Bind(TextBlock.ForegroundProperty, time.GetResourceObservable("TextFaintBrush"));
        header.Children.Add(time);

        var resolvedPill = new Border();
        resolvedPill.Classes.Add("tint-pill");
        // The pill is shown only while IsResolved is true.
        resolvedPill.Bind(Visual.IsVisibleProperty, new Binding("IsResolved"));
        resolvedPill.VerticalAlignment = VerticalAlignment.Center;
        // The one Tone value feeds three bindings, and the converter parameter picks the
        // background, border or text variant.
        resolvedPill.Bind(Border.BackgroundProperty, new Binding("Tone") { Converter = toneConverter, ConverterParameter = "tint-bg" });
        resolvedPill.Bind(Border.BorderBrushProperty, new Binding("Tone") { Converter = toneConverter, ConverterParameter = "tint-border" });

        var resolvedText = new TextBlock { Text = "RESOLVED" };
        resolvedText.Bind(TextBlock.ForegroundProperty, new Binding("Tone") { Converter = toneConverter, ConverterParameter = "tint-text" });
        resolvedPill.Child = resolvedText;
        header.Children.Add(resolvedPill);

        content.Children.Add(header);

        var subtitle = new TextBlock { FontSize = 11 };
        subtitle.Classes.Add("mono");
        subtitle.Classes.Add("muted");
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        // The subtitle is hidden when HasSubtitle is false, and long text is cut with an ellipsis
        // rather than wrapping.
        subtitle.Bind(Visual.IsVisibleProperty, new Binding("HasSubtitle"));
        subtitle.TextTrimming = TextTrimming.CharacterEllipsis;
        content.Children.Add(subtitle);

        var body = new MarkdownRenderer();
        // The shared converter instance turns the Body string into the builder object the renderer
        // takes.
        body.Bind(MarkdownRenderer.MarkdownBuilderProperty, new Binding("Body") { Converter = MarkdownBuilderConverter.Instance });
        content.Children.Add(body);

        card.Child = content;
        grid.Children.Add(card);

        // The grid is returned unattached, and its bindings resolve once a parent gives it a row
        // DataContext.
        return grid;
    }
}
