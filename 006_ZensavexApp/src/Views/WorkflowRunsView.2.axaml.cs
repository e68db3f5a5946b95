/*
 * Builds the Workflows sidebar section in code rather than loading markup. BuildLayout registers
 * two deferred resources, adds the section's styles, and assembles the tree from the Build*
 * helpers. Each helper passes its named elements through Named, which records them in a private
 * name scope; that scope is attached and completed only after the whole tree exists. Every visible
 * value comes from bindings on the inherited DataContext, so the view holds no run data itself.
 * Brushes resolve as dynamic resources and follow theme changes, while the two radii are read once
 * from application resources.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

/// <summary>
/// The Workflows section of the sidebar: the running workflow runs above a collapsible
/// recent history, active and failed counts, a filter by workflow, and a flyout that
/// starts a run for a workflow and an optional ticket key. The interactions live on the
/// bound view model.
/// </summary>
public partial class WorkflowRunsView : UserControl
{
    /// <summary>
    /// Collects every element passed through Named during construction. It is attached to the
    /// control and completed at the end of BuildLayout, so all registrations have to happen before
    /// that point.
    /// </summary>
    private readonly NameScope _names = new();

    /// <summary>
    /// The constructor only builds the tree. Bindings resolve once a DataContext arrives, so until
    /// then the panels show their unbound defaults.
    /// </summary>
    public WorkflowRunsView() => BuildLayout();

    private void BuildLayout()
    {
        // The Resources property is typed as the resource-dictionary interface. The cast reaches
        // the concrete dictionary, which offers AddDeferred.
        var resources = (ResourceDictionary)Resources;
        // Deferred entries run their factory on the first lookup of the key, not here. Registering
        // them costs nothing until something asks for Tone.
        resources.AddDeferred("Tone", _ => CreateTone());
        // This must be registered before Content is built below. BuildRunsBox fetches the row
        // template through RunRowTemplate during construction, and that lookup would find nothing
        // if the key were added afterwards.
        resources.AddDeferred("WorkflowRunRow", _ => CreateWorkflowRunRowTemplate());

        // Styles are added to this control's own Styles collection, so their selectors and class
        // names apply only inside this view's subtree.
        AddStyles();

        // The root stack holds three parts: the header, an empty-state line and the runs box. The
        // empty line binds visibility to IsEmpty and the box binds to !IsEmpty, so exactly one of
        // the two shows for any value of IsEmpty.
        Content = Named(new StackPanel
        {
            Name = "WorkflowRunsSection",
            Spacing = 6,
            Children =
            {
                BuildHeader(),
                Named(new TextBlock
                {
                    Name = "WorkflowRunsEmpty",
                    Margin = new Thickness(2, 0),
                    [!Visual.IsVisibleProperty] = new Binding("IsEmpty"),
                    [!TextBlock.TextProperty] = new Binding("EmptyText"),
                    FontSize = 11.5,
                    TextWrapping = TextWrapping.Wrap,
                    [!TextBlock.ForegroundProperty] = Resource("TextMutedBrush"),
                }),
                BuildRunsBox(),
            },
        });

        // The scope is attached only after the whole tree exists, so elements nested in flyouts
        // and templates are registered too. Every Named call above has already run when the scope
        // is set here.
        NameScope.SetNameScope(this, _names);
        // Completing the scope marks it finished for lookups. Named must not be called on this
        // scope after this line.
        _names.Complete();
    }

    /// <summary>
    /// Selectors match on the CSS-like classes the Build helpers assign, such as workflow-runs-box
    /// and workflow-run-row. Renaming a class in either place silently drops that styling.
    /// </summary>
    private void AddStyles()
    {
        // Background and border brushes are dynamic resources and follow theme switches. The
        // corner radius comes from AppResource, which reads the application resource once; if the
        // key is missing or no Application exists, the setter gets null.
        Styles.Add(new Style(x => x.OfType<Border>().Class("workflow-runs-box"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("InnerPanelBrush")),
                new Setter(Border.BorderBrushProperty, Resource("InnerPanelBorderBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, AppResource("RadiusCard")),
                new Setter(Decorator.PaddingProperty, new Thickness(4)),
            },
        });

        // This selector needs both classes. The divider always carries workflow-run-divider, and
        // BuildRunsBox toggles "on" from HasActiveRuns, so the top rule separating the active list
        // from the Recent toggle appears only when there are active runs above it.
        Styles.Add(new Style(x => x.OfType<Border>().Class("workflow-run-divider").Class("on"))
        {
            Setters =
            {
                new Setter(Border.BorderThicknessProperty, new Thickness(0, 1, 0, 0)),
                new Setter(Border.BorderBrushProperty, Resource("ListDividerBrush")),
            },
        });

        // Row buttons are made flat and stretched so the row template can fill the full width. The
        // hand cursor signals that the whole row is clickable.
        Styles.Add(new Style(x => x.OfType<Button>().Class("workflow-run-row"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(9)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 9)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            },
        });

        // The hover tint is set on the ContentPresenter inside the button's template, not on the
        // Button itself. The button's own Background is forced transparent above, so the presenter
        // is where the visible fill lives.
        Styles.Add(new Style(x => x.OfType<Button>().Class("workflow-run-row").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Resource("HoverRowSoftBrush")) },
        });

        // This comes after the pointerover style. When a pressed row is also hovered, both
        // selectors match with equal weight, and the later one wins, so the stronger HoverRowBrush
        // shows while the button is held.
        Styles.Add(new Style(x => x.OfType<Button>().Class("workflow-run-row").Class(":pressed").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Resource("HoverRowBrush")) },
        });

        // Sets a fixed 24×24 tile with a 12-unit gap to its right. This keeps the leading icon
        // column the same width on every row.
        Styles.Add(new Style(x => x.OfType<Border>().Class("workflow-run-tile"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 24d),
                new Setter(Layoutable.HeightProperty, 24d),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(7)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 12, 0)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            },
        });

        // Badges have a fixed height of 22 and size horizontally to their text. The next style
        // trims the text with an ellipsis instead of letting it grow without limit.
        Styles.Add(new Style(x => x.OfType<Border>().Class("workflow-run-badge"))
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 22d),
                new Setter(Border.CornerRadiusProperty, AppResource("RadiusChip")),
                new Setter(Decorator.PaddingProperty, new Thickness(8, 0)),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            },
        });

        // Child() matches only a TextBlock that is the badge's direct child. Text nested deeper
        // inside a badge keeps its own font settings.
        Styles.Add(new Style(x => x.OfType<Border>().Class("workflow-run-badge").Child().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 11d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis),
            },
        });

        // The fixed width of 52, right alignment and the OpenType tnum feature give every digit
        // the same advance. Times in consecutive rows therefore line up in one column.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("workflow-run-time"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 52d),
                new Setter(Layoutable.MarginProperty, new Thickness(12, 0, 0, 0)),
                new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(TextBlock.FontSizeProperty, 11.5),
                new Setter(TextBlock.FontFeaturesProperty, new FontFeatureCollection { FontFeature.Parse("tnum") }),
                new Setter(TextBlock.ForegroundProperty, Resource("TextMutedBrush")),
            },
        });

        // Styles the Recent expander as a 34-high flat row that looks like a list row rather than
        // a button.
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("workflow-runs-recent"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(9)),
                new Setter(Layoutable.HeightProperty, 34d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 0)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            },
        });

        // Forces the template's presenter to be transparent so the toggle starts with no fill of
        // its own. The checked, hover and pressed styles below then decide the background.
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("workflow-runs-recent").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent) },
        });

        // Keeps the expanded (checked) state looking the same as the collapsed one. It is listed
        // before the hover and pressed styles, so those later rules still tint a checked toggle.
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("workflow-runs-recent").Class(":checked").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent) },
        });

        // Uses the same hover tint as the run rows, so the toggle reads as part of the list.
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("workflow-runs-recent").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Resource("HoverRowSoftBrush")) },
        });

        // The pressed style is last among the toggle styles, so it wins over hover and checked
        // while the toggle is held down.
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("workflow-runs-recent").Class(":pressed").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Resource("HoverRowBrush")) },
        });

        // The left padding is wider than the right (9 versus 4) because the chip ends in the small
        // clear button, which brings its own space.
        Styles.Add(new Style(x => x.OfType<Border>().Class("workflow-runs-filter-chip"))
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 24d),
                new Setter(Decorator.PaddingProperty, new Thickness(9, 0, 4, 0)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(7)),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.BackgroundProperty, Resource("AccentChipOnBrush")),
                new Setter(Border.BorderBrushProperty, Resource("AccentChipOnBorderBrush")),
            },
        });

        // Sizes the clear button to 16×16 to fit inside the 24-high chip. Its foreground matches
        // the chip's accent text.
        Styles.Add(new Style(x => x.OfType<Button>().Class("workflow-runs-clear-filter"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 16d),
                new Setter(Layoutable.HeightProperty, 16d),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4)),
                new Setter(TemplatedControl.ForegroundProperty, Resource("AccentSoftTextBrush")),
            },
        });
    }

    /// <summary>
    /// The DockPanel fills its last child. The start button is listed first and docked right, so it
    /// takes its width first and the title row gets whatever remains. The height of 28 matches the
    /// start button.
    /// </summary>
    private DockPanel BuildHeader() => Named(new DockPanel
    {
        Name = "WorkflowRunsHeader",
        Height = 28,
        Children =
        {
            BuildStartButton(),
            new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0),
                Children =
                {
                    new TextBlock
                    {
                        Text = "Runs",
                        FontSize = 12.5,
                        FontWeight = FontWeight.SemiBold,
                        VerticalAlignment = VerticalAlignment.Center,
                        [!TextBlock.ForegroundProperty] = Resource("TextSecondaryBrush"),
                    },
                    BuildCounts(),
                    BuildFilterButton(),
                    BuildFilterChip(),
                },
            },
        },
    });

    /// <summary>
    /// The button is enabled by CanStart. Its tooltip shows StartUnavailableReason and stays
    /// visible while the button is disabled, because ShowOnDisabled is set. The service is switched
    /// off when the reason is null or empty, so an enabled button shows no blank tooltip.
    /// </summary>
    private Button BuildStartButton() => Named(new Button
    {
        Name = "WorkflowRunsStartButton",
        Classes = { "outline" },
        Padding = new Thickness(11, 0),
        Height = 28,
        FontSize = 12,
        VerticalAlignment = VerticalAlignment.Center,
        [DockPanel.DockProperty] = Dock.Right,
        [!InputElement.IsEnabledProperty] = new Binding("CanStart"),
        [!ToolTip.TipProperty] = new Binding("StartUnavailableReason"),
        [ToolTip.ShowOnDisabledProperty] = true,
        [!ToolTip.ServiceEnabledProperty] = new Binding("StartUnavailableReason") { Converter = StringConverters.IsNotNullOrEmpty },
        [AutomationProperties.NameProperty] = "Start a run",
        [AutomationProperties.AutomationIdProperty] = "WorkflowRunsStartButton",
        Flyout = new Flyout
        {
            Placement = PlacementMode.BottomEdgeAlignedRight,
            Content = BuildStartFlyout(),
        },
        Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new LucideIcon { Kind = LucideIconKind.Play, Size = 12, VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = "Start a run…", VerticalAlignment = VerticalAlignment.Center },
            },
        },
    });

    /// <summary>
    /// The combo's SelectedItem and the text box's Text bind two-way by default, so choices made
    /// here are written to SelectedWorkflow and StartIssueKey. The error line shows only while
    /// HasStartError is true, and Start invokes StartCommand.
    /// </summary>
    private StackPanel BuildStartFlyout() => Named(new StackPanel
    {
        Name = "WorkflowRunsStartFlyout",
        Width = 300,
        Spacing = 8,
        Margin = new Thickness(4),
        Children =
        {
            new TextBlock
            {
                Text = "Start a run",
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                [!TextBlock.ForegroundProperty] = Resource("TextHeadingBrush"),
            },
            Named(new ComboBox
            {
                Name = "WorkflowRunsStartWorkflow",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                [!ItemsControl.ItemsSourceProperty] = new Binding("Workflows"),
                [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedWorkflow"),
                PlaceholderText = "Workflow",
                [AutomationProperties.NameProperty] = "Workflow",
            }),
            Named(new TextBox
            {
                Name = "WorkflowRunsStartIssue",
                [!TextBox.TextProperty] = new Binding("StartIssueKey"),
                PlaceholderText = "Ticket key, optional (ABC-42)",
                FontSize = 12,
                [AutomationProperties.NameProperty] = "Ticket key",
            }),
            new TextBlock
            {
                Text = "With a ticket key, its run opens if it has one; otherwise a new run starts for it.",
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                [!TextBlock.ForegroundProperty] = Resource("TextMutedBrush"),
            },
            Named(new TextBlock
            {
                Name = "WorkflowRunsStartError",
                [!TextBlock.TextProperty] = new Binding("StartError"),
                [!Visual.IsVisibleProperty] = new Binding("HasStartError"),
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap,
                [!TextBlock.ForegroundProperty] = Resource("DangerTextBrush"),
            }),
            Named(new Button
            {
                Name = "WorkflowRunsStartConfirm",
                Classes = { "accent" },
                HorizontalAlignment = HorizontalAlignment.Right,
                Padding = new Thickness(11, 0),
                Height = 28,
                FontSize = 12,
                Content = "Start",
                [AutomationProperties.AutomationIdProperty] = "WorkflowRunsStartConfirm",
                [!Button.CommandProperty] = new Binding("StartCommand"),
            }),
        },
    });

    /// <summary>
    /// The counts are hidden when there are no runs. The separator dot and the failed count share
    /// the HasFailed binding, so the dot never stands alone after the active count.
    /// </summary>
    private StackPanel BuildCounts() => Named(new StackPanel
    {
        Name = "WorkflowRunsCounts",
        Orientation = Orientation.Horizontal,
        VerticalAlignment = VerticalAlignment.Center,
        [!Visual.IsVisibleProperty] = new Binding("!IsEmpty"),
        Children =
        {
            Named(new TextBlock
            {
                Name = "WorkflowRunsActiveCount",
                [!TextBlock.TextProperty] = new Binding("ActiveCountText"),
                FontSize = 11.5,
                [!TextBlock.ForegroundProperty] = Resource("TextMutedBrush"),
            }),
            new TextBlock
            {
                Text = "·",
                FontSize = 11.5,
                Margin = new Thickness(4, 0),
                [!Visual.IsVisibleProperty] = new Binding("HasFailed"),
                [!TextBlock.ForegroundProperty] = Resource("TextMutedBrush"),
            },
            Named(new TextBlock
            {
                Name = "WorkflowRunsFailedCount",
                [!TextBlock.TextProperty] = new Binding("FailedCountText"),
                FontSize = 11.5,
                [!Visual.IsVisibleProperty] = new Binding("HasFailed"),
                [!TextBlock.ForegroundProperty] = Resource("DangerTextBrush"),
            }),
        },
    });

    /// <summary>
    /// This button appears only when ShowFilterButton is true. Its label and automation name are
    /// fixed text. The choices list sits in a scroll viewer capped at 360 high with horizontal
    /// scrolling disabled, so long lists scroll vertically and items are held to the flyout's
    /// width.
    /// </summary>
    private Button BuildFilterButton() => Named(new Button
    {
        Name = "WorkflowRunsFilterButton",
        Classes = { "composer-chip", "boxed" },
        Margin = new Thickness(6, 0, 0, 0),
        Height = 24,
        FontSize = 11.5,
        FontWeight = FontWeight.Medium,
        VerticalAlignment = VerticalAlignment.Center,
        [!Visual.IsVisibleProperty] = new Binding("ShowFilterButton"),
        [AutomationProperties.NameProperty] = "Show runs of: all workflows",
        [AutomationProperties.AutomationIdProperty] = "WorkflowRunsFilterButton",
        Flyout = new Flyout
        {
            Placement = PlacementMode.BottomEdgeAlignedLeft,
            FlyoutPresenterClasses = { "menu" },
            Content = new ScrollViewer
            {
                MaxHeight = 360,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = Named(new ItemsControl
                {
                    Name = "WorkflowRunsFilterChoices",
                    [!ItemsControl.ItemsSourceProperty] = new Binding("FilterChoices"),
                    MinWidth = 220,
                    ItemTemplate = CreateFilterChoiceTemplate(),
                }),
            },
        },
        Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new LucideIcon
                {
                    Kind = LucideIconKind.ListFilter,
                    Size = 11,
                    VerticalAlignment = VerticalAlignment.Center,
                    [!LucideIcon.ForegroundProperty] = Resource("TextMutedBrush"),
                },
                new TextBlock
                {
                    Text = "All workflows",
                    VerticalAlignment = VerticalAlignment.Center,
                    [!TextBlock.ForegroundProperty] = Resource("TextSecondaryBrush"),
                },
                new LucideIcon
                {
                    Kind = LucideIconKind.ChevronDown,
                    Size = 10,
                    VerticalAlignment = VerticalAlignment.Center,
                    [!LucideIcon.ForegroundProperty] = Resource("TextMutedBrush"),
                },
            },
        },
    });

    /// <summary>
    /// The chip shows when IsFiltered is true. The workflow name is capped at 320 wide and trimmed
    /// with an ellipsis. The X button clears the filter through ClearFilterCommand.
    /// </summary>
    private Border BuildFilterChip() => Named(new Border
    {
        Name = "WorkflowRunsFilterChip",
        Classes = { "workflow-runs-filter-chip" },
        Margin = new Thickness(6, 0, 0, 0),
        VerticalAlignment = VerticalAlignment.Center,
        [!Visual.IsVisibleProperty] = new Binding("IsFiltered"),
        Child = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new LucideIcon
                {
                    Kind = LucideIconKind.ListFilter,
                    Size = 11,
                    VerticalAlignment = VerticalAlignment.Center,
                    [!LucideIcon.ForegroundProperty] = Resource("AccentSoftTextBrush"),
                },
                Named(new TextBlock
                {
                    Name = "WorkflowRunsFilterName",
                    [!TextBlock.TextProperty] = new Binding("FilterName"),
                    FontSize = 11.5,
                    FontWeight = FontWeight.Medium,
                    MaxWidth = 320,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center,
                    [!TextBlock.ForegroundProperty] = Resource("TextPrimaryBrush"),
                }),
                Named(new Button
                {
                    Name = "WorkflowRunsClearFilter",
                    Classes = { "icon-flat", "workflow-runs-clear-filter" },
                    VerticalAlignment = VerticalAlignment.Center,
                    [ToolTip.TipProperty] = "Show every workflow's runs",
                    [AutomationProperties.NameProperty] = "Show every workflow's runs",
                    [AutomationProperties.AutomationIdProperty] = "WorkflowRunsClearFilter",
                    [!Button.CommandProperty] = new Binding("ClearFilterCommand"),
                    Content = new LucideIcon
                    {
                        Kind = LucideIconKind.X,
                        Size = 10,
                        [!LucideIcon.ForegroundProperty] = Resource("AccentSoftTextBrush"),
                    },
                }),
            },
        },
    });

    /// <summary>
    /// Lays out active runs first, then the divider with the Recent toggle, then the recent list.
    /// Both lists use the same row template, looked up from resources.
    /// </summary>
    private Border BuildRunsBox()
    {
        // The divider shows only when HasRecentRuns is true. ToggleButton.IsChecked binds two-way
        // by default, so clicking the toggle writes IsRecentExpanded, and the recent panel below
        // reads the same property. For example, with IsRecentExpanded false, one click sets it
        // true and the panel appears.
        var divider = new Border
        {
            Classes = { "workflow-run-divider" },
            [!Visual.IsVisibleProperty] = new Binding("HasRecentRuns"),
            Child = Named(new ToggleButton
            {
                Name = "WorkflowRunsRecentToggle",
                Classes = { "workflow-runs-recent" },
                [!ToggleButton.IsCheckedProperty] = new Binding("IsRecentExpanded"),
                [!AutomationProperties.NameProperty] = new Binding("RecentToggleName"),
                [AutomationProperties.AutomationIdProperty] = "WorkflowRunsRecentToggle",
                Content = new DockPanel
                {
                    Children =
                    {
                        new LucideIcon
                        {
                            // The chevron icon and the "Recent" label are docked left. The
                            // summary, as the last child, fills the remaining width and trims with
                            // an ellipsis.
                            [DockPanel.DockProperty] = Dock.Left,
                            [!LucideIcon.KindProperty] = new Binding("RecentChevron"),
                            Size = 12,
                            Margin = new Thickness(0, 0, 8, 0),
                            VerticalAlignment = VerticalAlignment.Center,
                            [!LucideIcon.ForegroundProperty] = Resource("TextDimBrush"),
                        },
                        new TextBlock
                        {
                            [DockPanel.DockProperty] = Dock.Left,
                            Text = "Recent",
                            FontSize = 12,
                            FontWeight = FontWeight.Medium,
                            Margin = new Thickness(0, 0, 8, 0),
                            VerticalAlignment = VerticalAlignment.Center,
                            [!TextBlock.ForegroundProperty] = Resource("TextDimBrush"),
                        },
                        Named(new TextBlock
                        {
                            Name = "WorkflowRunsRecentSummary",
                            [!TextBlock.TextProperty] = new Binding("RecentSummary"),
                            FontSize = 11.5,
                            TextTrimming = TextTrimming.CharacterEllipsis,
                            VerticalAlignment = VerticalAlignment.Center,
                            [!TextBlock.ForegroundProperty] = Resource("TextMutedBrush"),
                        }),
                    },
                },
            }),
        };
        // Adds or removes the "on" class as HasActiveRuns changes, which switches the top-border
        // style defined in AddStyles.
        divider.BindClass("on", new Binding("HasActiveRuns"), null!);

        // This is the counterpart of the empty-state text in BuildLayout, visible only when
        // IsEmpty is false.
        return Named(new Border
        {
            Name = "WorkflowRunsBox",
            Classes = { "workflow-runs-box" },
            [!Visual.IsVisibleProperty] = new Binding("!IsEmpty"),
            Child = new StackPanel
            {
                Children =
                {
                    Named(new ItemsControl
                    {
                        Name = "WorkflowRunsActive",
                        [!ItemsControl.ItemsSourceProperty] = new Binding("ActiveRuns"),
                        ItemTemplate = RunRowTemplate(),
                    }),
                    divider,
                    new Panel
                    {
                        [!Visual.IsVisibleProperty] = new Binding("IsRecentExpanded"),
                        Children =
                        {
                            Named(new ItemsControl
                            {
                                Name = "WorkflowRunsRecent",
                                [!ItemsControl.ItemsSourceProperty] = new Binding("RecentRuns"),
                                ItemTemplate = RunRowTemplate(),
                            }),
                        },
                    },
                },
            },
        });
    }

    /// <summary>
    /// Looks the template up from this control outward, so it finds the deferred entry from
    /// BuildLayout before the control is attached. The first lookup runs the factory. If the value
    /// is not an IDataTemplate, the method returns null and the list falls back to its default item
    /// display.
    /// </summary>
    private IDataTemplate? RunRowTemplate() => this.FindResource("WorkflowRunRow") as IDataTemplate;

    /// <summary>
    /// Returns the element it is given, so calls can wrap initializers inline. The element's Name
    /// must be set in its initializer, because registration reads it here.
    /// </summary>
    private T Named<T>(T element) where T : StyledElement
    {
        // Registers under the element's Name in this view's scope. Each name must be unique within
        // the scope.
        _names.Register(element.Name!, element);
        return element;
    }

    /// <summary>
    /// Each call creates a new dynamic resource reference. The value is resolved from the control's
    /// resource lookup chain when applied and updates when that resource changes.
    /// </summary>
    private static DynamicResourceExtension Resource(string key) => new(key);

    /// <summary>
    /// Unlike Resource, this reads the value once, from the application's resources rather than
    /// this control's. It returns null when there is no current Application or the key is not
    /// found.
    /// </summary>
    private static object? AppResource(string key) => Avalonia.Application.Current?.FindResource(key);
}
