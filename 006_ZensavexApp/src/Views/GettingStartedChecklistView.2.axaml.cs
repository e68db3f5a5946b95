/*
 * Builds, in code rather than markup, the visual for one getting-started checklist entry: a Panel
 * holding a completed row, a pending row and a current-step card, each shown or hidden by a
 * binding to IsCompleted, IsPending or IsCurrent on the inherited data context. All content comes
 * from string-path bindings such as Title, Detail, ActionLabel and Command, so the control keeps
 * no state of its own, and a mistyped property name is not caught at compile time. Colours, fonts
 * and sizes beyond spacing and margins come from the style classes added to each element.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

public partial class GettingStartedChecklistView : UserControl
{
    /// <summary>
    /// A Panel places every child over the same area, so the three variants overlap; which one
    /// shows depends entirely on the three state flags, and if two flags are true at once both
    /// variants draw on top of each other.
    /// </summary>
    private static Control BuildChecklistItem()
    {
        var root = new Panel();

        root.Children.Add(BuildCompletedRow());
        root.Children.Add(BuildPendingRow());
        root.Children.Add(BuildCurrentCard());

        return root;
    }

    private static Grid BuildCompletedRow()
    {
        // Columns are the check icon, the text filling the remaining width, and an Auto-width
        // action link pushed to the right edge.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 11,
            Margin = new Thickness(10, 6, 10, 6)
        };
        row.Bind(Visual.IsVisibleProperty, new Binding("IsCompleted"));

        var mark = new LucideIcon { Kind = LucideIconKind.CircleCheck };
        Grid.SetColumn(mark, 0);
        mark.Classes.Add("checklist-mark");
        row.Children.Add(mark);

        var texts = new StackPanel { Spacing = 1 };
        Grid.SetColumn(texts, 1);
        row.Children.Add(texts);

        // A WrapPanel lets the meta text sit beside the title, or drop to a line below it when the
        // row is too narrow for both.
        var header = new WrapPanel { ItemSpacing = 7 };
        texts.Children.Add(header);

        var title = new TextBlock();
        title.Classes.Add("checklist-item-title");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        header.Children.Add(title);

        var meta = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 1)
        };
        meta.Classes.Add("checklist-item-meta");
        meta.Bind(TextBlock.TextProperty, new Binding("Meta"));
        meta.Bind(Visual.IsVisibleProperty, new Binding("HasMeta"));
        header.Children.Add(meta);

        var detail = new TextBlock();
        detail.Classes.Add("checklist-item-meta");
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detail.Bind(Visual.IsVisibleProperty, new Binding("HasDetail"));
        texts.Children.Add(detail);

        // In a completed row only this link runs Command, and only while HasAction is true; the
        // rest of the row does not respond to clicks.
        var action = new Button { VerticalAlignment = VerticalAlignment.Top };
        Grid.SetColumn(action, 2);
        action.Classes.Add("link");
        action.Classes.Add("strong");
        action.Bind(ContentControl.ContentProperty, new Binding("ActionLabel"));
        action.Bind(Visual.IsVisibleProperty, new Binding("HasAction"));
        action.Bind(Button.CommandProperty, new Binding("Command"));
        row.Children.Add(action);

        return row;
    }

    /// <summary>
    /// The pending row binds no command, so it offers nothing to click; the extra pending classes
    /// let styles set the title and detail apart from the other states.
    /// </summary>
    private static Grid BuildPendingRow()
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 11,
            Margin = new Thickness(10, 6, 10, 6)
        };
        row.Bind(Visual.IsVisibleProperty, new Binding("IsPending"));

        var mark = new Ellipse();
        Grid.SetColumn(mark, 0);
        mark.Classes.Add("checklist-pending-mark");
        row.Children.Add(mark);

        var texts = new StackPanel { Spacing = 1 };
        Grid.SetColumn(texts, 1);
        row.Children.Add(texts);

        var title = new TextBlock();
        title.Classes.Add("checklist-item-title");
        title.Classes.Add("pending");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        texts.Children.Add(title);

        var detail = new TextBlock();
        detail.Classes.Add("checklist-item-detail");
        detail.Classes.Add("pending");
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detail.Bind(Visual.IsVisibleProperty, new Binding("HasDetail"));
        texts.Children.Add(detail);

        return row;
    }

    private static Border BuildCurrentCard()
    {
        var card = new Border();
        card.Classes.Add("checklist-current");
        // NeedsAttention toggles the attention class on the card, its icon and its title together,
        // so styles can restyle all three at once.
        card.BindClass("attention", new Binding("NeedsAttention"), null);
        card.Bind(Visual.IsVisibleProperty, new Binding("IsCurrent"));

        // All of the card's content sits inside this button, so a click anywhere on the card
        // executes Command.
        var step = new Button();
        step.Classes.Add("checklist-step");
        step.Bind(Button.CommandProperty, new Binding("Command"));
        card.Child = step;

        var layout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 11
        };
        step.Content = layout;

        var mark = new LucideIcon();
        Grid.SetColumn(mark, 0);
        mark.Classes.Add("checklist-mark");
        mark.BindClass("attention", new Binding("NeedsAttention"), null);
        mark.Kind = LucideIconKind.CircleDot;
        layout.Children.Add(mark);

        var texts = new StackPanel { Spacing = 2 };
        Grid.SetColumn(texts, 1);
        layout.Children.Add(texts);

        var title = new TextBlock();
        title.Classes.Add("checklist-item-title");
        title.Classes.Add("current");
        title.BindClass("attention", new Binding("NeedsAttention"), null);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        texts.Children.Add(title);

        var detail = new TextBlock();
        detail.Classes.Add("checklist-item-detail");
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detail.Bind(Visual.IsVisibleProperty, new Binding("HasDetail"));
        texts.Children.Add(detail);

        // The chevron is fixed and unbound; it appears whenever the card itself is visible.
        var chevron = new LucideIcon { Kind = LucideIconKind.ChevronRight };
        Grid.SetColumn(chevron, 2);
        chevron.Classes.Add("checklist-chevron");
        layout.Children.Add(chevron);

        return card;
    }
}
