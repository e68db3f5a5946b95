/*
 * Builds the dashboard view entirely in code: a card whose grid stacks a header row, a four-cell
 * statistics strip and a body split between a repository list and an activity panel. Almost every
 * value is bound by path to the inherited DataContext, so the view keeps no state of its own.
 * Period and filter choices are radio segments bound two-way to boolean properties, and the add
 * button reaches up to the hosting Window's DataContext for its command. Colors are attached
 * through Themed, which binds a property to a resource observable so brushes follow theme changes.
 * Small static factories produce the repeated pieces, and each builder sets its own Grid row or
 * column before the parent collects it.
 */
namespace Zensavex.App.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Zensavex.App.Controls;
using Zensavex.App.ViewModels;
using Lucide.Avalonia;

/// <summary>
/// The Dashboard: folders and repositories with their state at a glance,
/// "needs your attention" across all of them, and aggregate activity. It is
/// also where repositories and folders are added.
/// </summary>
public partial class RepositoriesDashboardView : UserControl
{
    /// <summary>
    /// Builds the visual tree at construction, before any DataContext is set; the path bindings
    /// resolve once one is assigned.
    /// </summary>
    public RepositoriesDashboardView()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// The card grid's rows Auto,Auto,* match the Grid.Row values 0, 1 and 2 that BuildHeader,
    /// BuildStatistics and BuildBody set on their roots. Only the body row takes the leftover
    /// height, so the list and activity panel scroll inside it while the header and statistics stay
    /// in place.
    /// </summary>
    private void InitializeComponent()
    {
        Themed(this, BackgroundProperty, "ChromeBackgroundBrush");

        var card = new Border
        {
            Classes = { "git-card" },
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,*"),
                Children =
                {
                    BuildHeader(),
                    BuildStatistics(),
                    this.BuildBody(),
                },
            },
        };

        this.Content = new Grid
        {
            Margin = new Thickness(2, 10, 10, 10),
            Children = { card },
        };
    }

    /// <summary>
    /// Lays out a five-column row: title, bound summary, then a star spacer in column 2 that pushes
    /// the period segments (column 3) and the add button (column 4) to the right edge.
    /// </summary>
    private static Control BuildHeader()
    {
        // The group name dashPeriod ties the three period segments together, and each one is bound
        // to its own boolean on the view model.
        var periodGroup = SegmentGroup(
            Segment("dashPeriod", "7d", "IsPeriod7Days"),
            Segment("dashPeriod", "30d", "IsPeriod30Days"),
            Segment("dashPeriod", "90d", "IsPeriod90Days"));
        // Placed by attached property after creation because SegmentGroup returns a plain Border.
        // The right margin keeps it from touching the add button.
        Grid.SetColumn(periodGroup, 3);
        periodGroup.Margin = new Thickness(0, 0, 10, 0);

        // The command binding walks up to the nearest Window and reads AddRepositoryCommand from
        // that window's DataContext, not from this view's DataContext. The button therefore needs
        // the view to be hosted in a Window whose data context exposes that command.
        var addButton = new Button
        {
            [Grid.ColumnProperty] = 4,
            Classes = { "accent" },
            Padding = new Thickness(13, 6, 13, 6),
            FontSize = 12,
            [!Button.CommandProperty] = new Binding("DataContext.AddRepositoryCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
            },
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 7,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new LucideIcon { Kind = LucideIconKind.Plus, Size = 11, VerticalAlignment = VerticalAlignment.Center },
                    new TextBlock { Text = "Add a folder or repository", VerticalAlignment = VerticalAlignment.Center },
                },
            },
        };

        // Only the bottom border is drawn, giving a one-pixel rule under the header whose brush
        // follows the BorderBrush resource.
        return Themed(
            new Border
            {
                [Grid.RowProperty] = 0,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(16, 11, 16, 11),
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto,Auto"),
                    Children =
                    {
                        Themed(
                            new TextBlock
                            {
                                [Grid.ColumnProperty] = 0,
                                Text = "Folders & repositories",
                                FontSize = 15,
                                FontWeight = FontWeight.SemiBold,
                                VerticalAlignment = VerticalAlignment.Center,
                            },
                            TextBlock.ForegroundProperty,
                            "TextHeadingBrush"),
                        Themed(
                            new TextBlock
                            {
                                [Grid.ColumnProperty] = 1,
                                [!TextBlock.TextProperty] = new Binding("Summary"),
                                FontSize = 11.5,
                                VerticalAlignment = VerticalAlignment.Center,
                                Margin = new Thickness(10, 0, 0, 0),
                            },
                            TextBlock.ForegroundProperty,
                            "TextFaintBrush"),
                        periodGroup,
                        addButton,
                    },
                },
            },
            Border.BorderBrushProperty,
            "BorderBrush");
    }

    /// <summary>
    /// A UniformGrid with four columns gives each statistic an equal quarter of the width. The
    /// first cell is left bare and the other three are wrapped by Separated, so three vertical
    /// rules appear only between cells, never at the left edge.
    /// </summary>
    private static Control BuildStatistics()
    {
        return Themed(
            new Border
            {
                [Grid.RowProperty] = 1,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Child = new UniformGrid
                {
                    Columns = 4,
                    Children =
                    {
                        StatCell("NEEDS ATTENTION", StatValue("AttentionCount", "ToneAmberBrush")),
                        Separated(StatCell("ACTIVE AGENTS", StatValue("ActiveAgentCount", "TextHeadingBrush"))),
                        Separated(StatCell("WORKSPACES CREATED", PeriodValue("WorkspacesCreatedCount"))),
                        Separated(StatCell("MY COMMITS", PeriodValue("MyCommitCount"))),
                    },
                },
            },
            Border.BorderBrushProperty,
            "BorderBrush");
    }

    /// <summary>
    /// This is an instance method because the two item templates call this.BuildAttentionRow and
    /// this.BuildRepositoryRow. The returned grid puts the scrolling list in column 0, a one-pixel
    /// rule in column 1 and the activity panel in column 2.
    /// </summary>
    private Control BuildBody()
    {
        // The badge binds to HasAttention and the empty-state message below binds to
        // !HasAttention, so exactly one of the two shows for any given value.
        var attentionBadge = Themed(
            new Border
            {
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(5, 0, 5, 0),
                VerticalAlignment = VerticalAlignment.Center,
                [!IsVisibleProperty] = new Binding("HasAttention"),
                Child = Themed(
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("AttentionCount"),
                        FontSize = 10,
                        FontWeight = FontWeight.SemiBold,
                    },
                    TextBlock.ForegroundProperty,
                    "WarningTextBrush"),
            },
            Border.BackgroundProperty,
            "WarningSurfaceBrush");

        // Uses the group name dashFilter, distinct from the header's dashPeriod, so picking a
        // filter never unchecks a period segment and vice versa.
        var filterGroup = SegmentGroup(
            Segment("dashFilter", "All", "IsFilterAll"),
            Segment("dashFilter", "Active", "IsFilterActive"),
            Segment("dashFilter", "Attention", "IsFilterAttention"),
            Segment("dashFilter", "Inactive", "IsFilterInactive"));
        Grid.SetColumn(filterGroup, 2);

        // SectionHeader hands back a TextBlock with zero margin. Centering it here lines it up
        // with the taller segment group and text box in the same row.
        var allHeader = SectionHeader("ALL", new Thickness(0));
        allHeader.VerticalAlignment = VerticalAlignment.Center;

        // The columns are Auto,*,Auto,Auto: the header sits in column 0 by default and column 1 is
        // an empty star spacer, so the filter segments and the 130-pixel text box are pushed to
        // the right edge. The top border separates this bar from the attention list above it.
        var filterBar = Themed(
            new Border
            {
                BorderThickness = new Thickness(0, 1, 0, 0),
                Margin = new Thickness(0, 6, 0, 0),
                Padding = new Thickness(16, 11, 16, 7),
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
                    ColumnSpacing = 8,
                    Children =
                    {
                        allHeader,
                        filterGroup,
                        new TextBox
                        {
                            [Grid.ColumnProperty] = 3,
                            Width = 130,
                            Watermark = "Filter",
                            FontSize = 11.5,
                            Padding = new Thickness(8, 4, 8, 4),
                            [!TextBox.TextProperty] = new Binding("FilterText"),
                        },
                    },
                },
            },
            Border.BorderBrushProperty,
            "BorderBrush");

        // Right-aligned so the LAST heading sits over the right edge of its 70-pixel column.
        var lastHeader = ColumnHeader("LAST", 3);
        lastHeader.TextAlignment = TextAlignment.Right;

        // Horizontal scrolling is disabled, so the star NAME column absorbs any narrowing instead
        // of the content scrolling sideways. Each FuncDataTemplate ignores its arguments and
        // builds a fresh row per item. That row reads its values through the DataContext the
        // ItemsControl gives it. The header grid's columns *,150,90,70,30 leave the last 30-pixel
        // column without a heading.
        var repositories = new ScrollViewer
        {
            [Grid.ColumnProperty] = 0,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new StackPanel
            {
                Children =
                {
                    new StackPanel
                    {
                        // The heading and the count badge sit side by side, with 7 pixels between
                        // them.
                        Orientation = Orientation.Horizontal,
                        Spacing = 7,
                        Margin = new Thickness(16, 11, 16, 5),
                        Children =
                        {
                            SectionHeader("NEEDS ATTENTION", new Thickness(0)),
                            attentionBadge,
                        },
                    },
                    Themed(
                        new TextBlock
                        {
                            Text = "Nothing needs your attention right now.",
                            FontSize = 11.5,
                            Margin = new Thickness(16, 2, 16, 4),
                            [!IsVisibleProperty] = new Binding("!HasAttention"),
                        },
                        TextBlock.ForegroundProperty,
                        "TextFaintBrush"),
                    new ItemsControl
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("AttentionRows"),
                        Margin = new Thickness(8, 0, 8, 4),
                        ItemTemplate = new FuncDataTemplate<AttentionRowViewModel>((_, _) => this.BuildAttentionRow()),
                    },
                    filterBar,
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,150,90,70,30"),
                        ColumnSpacing = 10,
                        Margin = new Thickness(24, 2, 16, 3),
                        Children =
                        {
                            ColumnHeader("NAME", 0),
                            ColumnHeader("ISSUES", 1),
                            ColumnHeader("WORKSPACES", 2),
                            lastHeader,
                        },
                    },
                    new ItemsControl
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("Rows"),
                        Margin = new Thickness(8, 0, 8, 12),
                        ItemTemplate = new FuncDataTemplate<DashboardRepoRowViewModel>((_, _) => this.BuildRepositoryRow()),
                    },
                },
            },
        };

        // A plain one-pixel Border painted with BorderBrush serves as a fixed vertical rule. It is
        // not a GridSplitter, so the columns cannot be resized by dragging it.
        var splitter = Themed(
            new Border { [Grid.ColumnProperty] = 1, Width = 1 },
            Border.BackgroundProperty,
            "BorderBrush");

        // The columns 1.5*,Auto,* split the space left after the rule in a 3:2 ratio. For example,
        // 1001 pixels gives 1 to the rule, 600 to the list and 400 to the activity column, inside
        // which the panel's own MinWidth and MaxWidth still apply.
        return new Grid
        {
            [Grid.RowProperty] = 2,
            ColumnDefinitions = new ColumnDefinitions("1.5*,Auto,*"),
            Children =
            {
                repositories,
                splitter,
                BuildActivityPanel(),
            },
        };
    }

    /// <summary>
    /// Builds the right-hand column: the activity chart, its legend and the AI usage table, stacked
    /// in one vertically scrolling panel.
    /// </summary>
    private static Control BuildActivityPanel()
    {
        var chart = new ActivityBarChart
        {
            Margin = new Thickness(16, 0, 16, 0),
            [!ActivityBarChart.PointsProperty] = new Binding("ActivityPoints"),
        };
        // Each series brush is themed separately. The legend below reuses the same three keys so
        // its swatches match the bars.
        Themed(chart, ActivityBarChart.CommitsBrushProperty, "AccentBrush");
        Themed(chart, ActivityBarChart.WorkspacesBrushProperty, "ToneBlueBrush");
        Themed(chart, ActivityBarChart.SessionsBrushProperty, "ToneGoldBrush");
        Themed(chart, ActivityBarChart.BaselineBrushProperty, "InnerPanelBorderBrush");

        // The top border rules off the usage section from the chart and legend above it.
        var usageHeader = Themed(
            new Border
            {
                BorderThickness = new Thickness(0, 1, 0, 0),
                Margin = new Thickness(0, 14, 0, 0),
                Padding = new Thickness(16, 13, 16, 0),
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children =
                    {
                        SectionHeader("AI USAGE", new Thickness(0)),
                        Themed(
                            new TextBlock
                            {
                                Text = "Claude Code",
                                FontSize = 10.5,
                                VerticalAlignment = VerticalAlignment.Center,
                            },
                            TextBlock.ForegroundProperty,
                            "TextFaintBrush"),
                    },
                },
            },
            Border.BorderBrushProperty,
            "BorderBrush");

        // Rows alternate with Divider lines, five dividers between six rows. Only the cost row
        // passes emphasized = true, which renders its value semibold.
        var usage = new StackPanel
        {
            Margin = new Thickness(16, 6, 16, 14),
            Children =
            {
                UsageRow("Sessions", "UsageSessions", false),
                Divider(),
                UsageRow("Observed time", "UsageObservedTime", false),
                Divider(),
                UsageRow("Input tokens", "UsageInputTokens", false),
                Divider(),
                UsageRow("Output tokens", "UsageOutputTokens", false),
                Divider(),
                UsageRow("Cache read", "UsageCacheRead", false),
                Divider(),
                UsageRow("Reported cost", "UsageReportedCost", true),
                Themed(
                    new TextBlock
                    {
                        Margin = new Thickness(0, 9, 0, 0),
                        FontSize = 10.5,
                        LineHeight = 16,
                        TextWrapping = TextWrapping.Wrap,
                        Text = "Exact tokens and cost come from Claude Code's own session ledger (written when a session ends gracefully) or from live telemetry for sessions running under Zensavex. Other sessions are counted from transcripts, which under-count subagent output and omit compaction and title calls. Costs are Claude Code's estimates at API list prices, not an invoice. Missing data shows as Unavailable, never as a false zero.",
                    },
                    TextBlock.ForegroundProperty,
                    "TextFaintBrush"),
            },
        };

        // MinWidth and MaxWidth keep the panel between 300 and 390 pixels wide, whatever share the
        // star column would give it.
        return new ScrollViewer
        {
            [Grid.ColumnProperty] = 2,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            MinWidth = 300,
            MaxWidth = 390,
            Content = new StackPanel
            {
                Children =
                {
                    SectionHeader("ACTIVITY", new Thickness(16, 11, 16, 8)),
                    chart,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 12,
                        Margin = new Thickness(16, 7, 16, 0),
                        Children =
                        {
                            LegendEntry("AccentBrush", "My commits"),
                            LegendEntry("ToneBlueBrush", "Workspaces"),
                            LegendEntry("ToneGoldBrush", "Agent sessions"),
                        },
                    },
                    usageHeader,
                    usage,
                },
            },
        };
    }

    /// <summary>
    /// Shared by section, column and stat headings. The section-header style class supplies the
    /// look, and the caller supplies only the text and margin.
    /// </summary>
    private static TextBlock SectionHeader(string text, Thickness margin)
    {
        return new TextBlock
        {
            Classes = { "section-header" },
            Text = text,
            Margin = margin,
        };
    }

    /// <summary>
    /// Reuses the section-header style, then shrinks the font to 10 and places the heading in the
    /// given Grid column.
    /// </summary>
    private static TextBlock ColumnHeader(string text, int column)
    {
        var header = SectionHeader(text, new Thickness(0));
        Grid.SetColumn(header, column);
        header.FontSize = 10;
        return header;
    }

    /// <summary>
    /// The binding is two-way, so checking a segment writes true to the bound boolean, and a false
    /// from the view model unchecks it. GroupName makes segments in the same group mutually
    /// exclusive, which leaves the view model one boolean per option.
    /// </summary>
    private static RadioButton Segment(string group, string content, string path)
    {
        return new RadioButton
        {
            Classes = { "segment" },
            GroupName = group,
            Content = content,
            [!RadioButton.IsCheckedProperty] = new Binding(path) { Mode = BindingMode.TwoWay },
        };
    }

    /// <summary>
    /// Segments are laid out in the given order inside a horizontal panel. The segment-group class
    /// on the wrapper lets styles target the group as a whole, and vertical centering lets it sit
    /// in taller rows.
    /// </summary>
    private static Border SegmentGroup(params RadioButton[] segments)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.AddRange(segments);
        return new Border
        {
            Classes = { "segment-group" },
            VerticalAlignment = VerticalAlignment.Center,
            Child = panel,
        };
    }

    /// <summary>
    /// Stacks a small heading over the value control with 2 pixels between them. The value may be a
    /// single TextBlock or the number-and-period pair from PeriodValue.
    /// </summary>
    private static StackPanel StatCell(string header, Control value)
    {
        return new StackPanel
        {
            Margin = new Thickness(16, 9, 16, 10),
            Spacing = 2,
            Children =
            {
                SectionHeader(header, new Thickness(0)),
                value,
            },
        };
    }

    /// <summary>
    /// Adds only a left border, so wrapping every cell except the first produces dividers between
    /// cells without one on the outer edge.
    /// </summary>
    private static Border Separated(Control cell)
    {
        return Themed(
            new Border
            {
                BorderThickness = new Thickness(1, 0, 0, 0),
                Child = cell,
            },
            Border.BorderBrushProperty,
            "BorderBrush");
    }

    /// <summary>
    /// Produces a large semibold number colored from the given resource key, for example
    /// ToneAmberBrush for the attention count and TextHeadingBrush for the others.
    /// </summary>
    private static TextBlock StatValue(string path, string brushKey)
    {
        return Themed(
            new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding(path),
                FontSize = 18,
                FontWeight = FontWeight.SemiBold,
            },
            TextBlock.ForegroundProperty,
            brushKey);
    }

    /// <summary>
    /// Pairs a count with the text bound to PeriodLabel. The label is bottom-aligned with a 3-pixel
    /// bottom margin so its smaller type sits near the baseline of the 18-point number.
    /// </summary>
    private static StackPanel PeriodValue(string path)
    {
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            Children =
            {
                StatValue(path, "TextHeadingBrush"),
                Themed(
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("PeriodLabel"),
                        FontSize = 10.5,
                        VerticalAlignment = VerticalAlignment.Bottom,
                        Margin = new Thickness(0, 0, 0, 3),
                    },
                    TextBlock.ForegroundProperty,
                    "TextFaintBrush"),
            },
        };
    }

    /// <summary>
    /// Draws a 7-by-7 rounded square filled from brushKey, followed by the caption. brushKey must
    /// be the same key the chart series uses for the swatch to match its bars.
    /// </summary>
    private static StackPanel LegendEntry(string brushKey, string text)
    {
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            Children =
            {
                Themed(
                    new Border
                    {
                        Width = 7,
                        Height = 7,
                        CornerRadius = new CornerRadius(2),
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                    Border.BackgroundProperty,
                    brushKey),
                Themed(
                    new TextBlock { Text = text, FontSize = 10.5 },
                    TextBlock.ForegroundProperty,
                    "TextMutedBrush"),
            },
        };
    }

    /// <summary>
    /// The label takes the star column and the value the Auto column, so values line up on the
    /// right edge. The fixed 26-pixel height keeps rows evenly spaced whatever text they hold.
    /// </summary>
    private static Grid UsageRow(string label, string path, bool emphasized)
    {
        var value = new TextBlock
        {
            [Grid.ColumnProperty] = 1,
            Classes = { "mono" },
            FontSize = 11.5,
            [!TextBlock.TextProperty] = new Binding(path),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The emphasized flag changes only the font weight, not the size or color.
        if (emphasized)
        {
            value.FontWeight = FontWeight.SemiBold;
        }

        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Height = 26,
            Children =
            {
                Themed(
                    new TextBlock
                    {
                        Text = label,
                        FontSize = 11.5,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                    TextBlock.ForegroundProperty,
                    "TextMutedBrush"),
                value,
            },
        };
    }

    /// <summary>
    /// A one-pixel horizontal line painted with HoverRowSoftBrush, placed between usage rows.
    /// </summary>
    private static Border Divider()
    {
        return Themed(new Border { Height = 1 }, Border.BackgroundProperty, "HoverRowSoftBrush");
    }

    /// <summary>
    /// Binds the property to the control's resource observable for resourceKey, so the value is
    /// looked up through the control and its ancestors and re-applied whenever that resource
    /// changes, such as on a theme switch. Returning the same instance typed as T lets callers wrap
    /// a constructor inline and still get a TextBlock or Border back to adjust further.
    /// </summary>
    private static T Themed<T>(T control, AvaloniaProperty property, string resourceKey)
        where T : Control
    {
        control.Bind(property, control.GetResourceObservable(resourceKey));
        return control;
    }
}
