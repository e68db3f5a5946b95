/*
 * Builds in code the item templates that the page's markup can reference as static members: a
 * commit-row data template, a link-button data template, and two item panels that are stack panels
 * differing only in spacing. Each template call creates fresh controls whose content comes from
 * bindings resolved against the item's data context, so the item type only needs the bound
 * property names.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Zensavex.App.Controls;

namespace Zensavex.App.Views;

public partial class RepositoryPageView : UserControl
{
    /// <summary>
    /// The lambda ignores both template arguments, so every realized item gets an identical new row
    /// and the item reaches it only through the data context.
    /// </summary>
    public static readonly FuncDataTemplate<object> CommitRowTemplate = new((_, _) => BuildCommitRow());

    /// <summary>
    /// Narrow and wide panels differ only in spacing, 4 versus 8.
    /// </summary>
    public static readonly FuncTemplate<Panel?> NarrowItemsPanel = new(() => BuildStackPanel(4));

    public static readonly FuncDataTemplate<object> LinkTemplate = new((_, _) => BuildLinkButton());

    public static readonly FuncTemplate<Panel?> WideItemsPanel = new(() => BuildStackPanel(8));

    public RepositoryPageView()
    {
        InitializeComponent();
    }

    private static Control BuildCommitRow()
    {
        // Hash and refs size to their content, the subject takes what is left, and author and date
        // get fixed 140 and 120 widths, so a long subject is trimmed with an ellipsis instead of
        // pushing the right-hand columns.
        var row = new Grid
        {
            Height = 28,
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,140,120"),
            Margin = new Thickness(0, 0, 10, 0),
        };

        var hashText = new TextBlock();
        hashText.Bind(TextBlock.TextProperty, new Binding("ShortSha"));
        var hashBadge = new Border
        {
            Margin = new Thickness(0, 0, 8, 0),
            Child = hashText,
        };
        hashBadge.Classes.Add("mono-badge");
        Grid.SetColumn(hashBadge, 0);
        row.Children.Add(hashBadge);

        var refs = new RefChipStrip
        {
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        refs.Classes.Add("mono");
        refs.Bind(RefChipStrip.RefsProperty, new Binding("Refs"));
        Grid.SetColumn(refs, 1);
        row.Children.Add(refs);

        var subject = new TextBlock
        {
            FontSize = 12.5,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        subject.Bind(TextBlock.TextProperty, new Binding("Subject"));
        subject.Bind(ToolTip.TipProperty, new Binding("Subject"));
        Grid.SetColumn(subject, 2);
        row.Children.Add(subject);

        var author = new TextBlock
        {
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(8, 0, 0, 0),
        };
        author.Bind(TextBlock.TextProperty, new Binding("Author"));
        // The brush comes from a resource observable, so it follows later changes to that
        // resource.
        author.Bind(TextBlock.ForegroundProperty, author.GetResourceObservable("TextMutedBrush"));
        author.Bind(ToolTip.TipProperty, new Binding("Author"));
        Grid.SetColumn(author, 3);
        row.Children.Add(author);

        var date = new TextBlock
        {
            FontSize = 11,
            FontFeatures = new FontFeatureCollection { FontFeature.Parse("tnum") },
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Right,
            Margin = new Thickness(8, 0, 0, 0),
        };
        date.Bind(TextBlock.TextProperty, new Binding("AtLocal"));
        date.Bind(TextBlock.ForegroundProperty, date.GetResourceObservable("TextFaintBrush"));
        Grid.SetColumn(date, 4);
        row.Children.Add(date);

        return row;
    }

    private static Control BuildLinkButton()
    {
        var button = new Button();
        button.Classes.Add("link");
        button.Bind(ContentControl.ContentProperty, new Binding("Name"));
        // The button's own data context is the item, so the command is found on the enclosing
        // Window's data context.
        button.Bind(Button.CommandProperty, new Binding("DataContext.OpenRepositoryCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
        });
        // A binding with no path passes the item itself as the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }

    private static Panel BuildStackPanel(double spacing)
    {
        var panel = new StackPanel();
        // Template priority lets a style or local value override this spacing.
        panel.SetValue(StackPanel.SpacingProperty, spacing, BindingPriority.Template);
        return panel;
    }
}
