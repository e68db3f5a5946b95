/*
 * Builds each row of the settings search list in code and binds it to one result item as its data
 * context. Name and address segments reach their TextBlocks through the Highlight attached
 * property. Activating a row passes the item's Target to the window view model's open command.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Zensavex.App.ViewModels;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

/// <summary>
/// The settings window. Lists the options that match a search; activating a result
/// runs the view model's command for that result.
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// Attached property carrying the match-highlighted name/heading text segments of a search result
    /// to the template's <see cref="TextBlock"/>.
    /// </summary>
    public static readonly AttachedProperty<IReadOnlyList<SettingsSearchTextSegment>?> HighlightProperty =
        AvaloniaProperty.RegisterAttached<TextBlock, IReadOnlyList<SettingsSearchTextSegment>?>(
            "Highlight", typeof(SettingsWindow));

    /// <summary>
    /// Builds one row of the search result list.
    /// </summary>
    private static Button CreateSearchResultItem()
    {
        var button = new Button();
        button.Classes.Add("search-result");
        button.BindClass("selected", new Binding("IsSelected"), null!);
        // The "!" negates IsFirst, so the first result gets no "divided" class: IsFirst is true,
        // the binding yields false, and every later row gets the class.
        button.BindClass("divided", new Binding("!IsFirst"), null!);
        // The row's data context is the result item rather than the window's view model, so the
        // binding walks up to the enclosing SettingsWindow and reads OpenResultCommand from that
        // window's DataContext.
        button.Bind(Button.CommandProperty, new Binding("DataContext.OpenResultCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(SettingsWindow)
            }
        });
        button.Bind(Button.CommandParameterProperty, new Binding("Target"));
        button.Bind(AutomationProperties.NameProperty, new Binding("Name"));

        // The first column takes the remaining width for the text, while the value and chevron
        // columns shrink to their content.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 12
        };
        button.Content = grid;

        var texts = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        grid.Children.Add(texts);

        var title = new TextBlock();
        title.Classes.Add("result-title");
        title.Bind(HighlightProperty, new Binding("NameSegments"));
        texts.Children.Add(title);

        var address = new TextBlock();
        address.Classes.Add("result-address");
        address.Bind(HighlightProperty, new Binding("AddressSegments"));
        texts.Children.Add(address);

        var value = new TextBlock();
        Grid.SetColumn(value, 1);
        value.Classes.Add("result-value");
        value.BindClass("warning", new Binding("IsValueWarning"), null!);
        value.Bind(TextBlock.TextProperty, new Binding("ValueText"));
        // When HasValue is false the value is hidden, so its Auto column collapses.
        value.Bind(Visual.IsVisibleProperty, new Binding("HasValue"));
        grid.Children.Add(value);

        var chevron = new LucideIcon();
        Grid.SetColumn(chevron, 2);
        chevron.Kind = LucideIconKind.ChevronRight;
        chevron.Classes.Add("result-chevron");
        grid.Children.Add(chevron);

        return button;
    }
}
