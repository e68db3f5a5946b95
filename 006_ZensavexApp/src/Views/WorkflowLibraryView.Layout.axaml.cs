/*
 * Builds the workflow library screen in code, without markup: a header row with refresh, suggest
 * and create actions sits above a body that shows either a loading indicator or a scrolling column
 * of error, empty, setup, runs, workflow rows and footer sections. InitializeComponent adds
 * styles, assembles the tree through the Build methods, registers each named control in one
 * NameScope and then hooks SizeChanged. Visibility and commands come from string bindings against
 * the DataContext, such as ShowLoading, ShowList, ShowEmpty and RefreshCommand, so the view model
 * decides which section shows. On each resize, two mode methods reread the width and switch the
 * header and footer between wide and compact layouts.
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
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Zensavex.App.Services;
using Zensavex.App.ViewModels;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

public partial class WorkflowLibraryView : UserControl
{
    /// <summary>
    /// A Build method assigns each of these fields once during InitializeComponent, and each stays
    /// null until then. The size handlers dereference AutomationHeader, AutomationHeaderTitle,
    /// HeaderSuggestWorkflowButton, WorkflowLibraryFooter and WorkflowLibraryOpenFolderLink, so
    /// they must not run before the tree is built.
    /// </summary>
    private Border AutomationHeader = null!;
    private TextBlock AutomationHeaderTitle = null!;
    private Button WorkflowRefreshButton = null!;
    private Button HeaderSuggestWorkflowButton = null!;
    private Button CreateWorkflowButton = null!;
    private StackPanel WorkflowLibraryLoading = null!;
    private Border WorkflowLibraryError = null!;
    private Button WorkflowLibraryRetryButton = null!;
    private StackPanel WorkflowLibraryEmpty = null!;
    private TextBlock WorkflowLibraryEmptyCopy = null!;
    private Button SuggestWorkflowButton = null!;
    private Button EmptyCreateWorkflowButton = null!;
    private Panel WorkflowRunsHost = null!;
    private ItemsControl WorkflowRows = null!;
    private WrapPanel WorkflowLibraryFooter = null!;
    private Button WorkflowLibraryOpenFolderLink = null!;

    /// <summary>
    /// Order matters here. AddStyles and the Build methods call FindStaticResource, which reads a
    /// value at call time, so resources must be reachable before those calls. Named registrations,
    /// including any made by AttachNewWorkflowMenu with the scope it receives, must come before
    /// scope.Complete, because a completed NameScope accepts no further registrations. SizeChanged
    /// is hooked after every field is assigned, so the handlers never see a null control.
    /// </summary>
    private void InitializeComponent()
    {
        var scope = new NameScope();

        AddLibraryResources();

        AddStyles();

        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        layout.Children.Add(BuildHeader(scope));
        layout.Children.Add(BuildBody(scope));

        var card = new Border { Child = layout };
        card.Classes.Add("git-card");
        Content = card;

        AttachNewWorkflowMenu(scope);
        SizeChanged += OnRootSizeChanged;

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    /// <summary>
    /// Styles are added in order, and for equal selectors Avalonia lets a later style override an
    /// earlier one. The "inert" and "auto" variants are therefore placed after their base styles so
    /// that they win.
    /// </summary>
    private void AddStyles()
    {
        // This is the base look for clickable workflow rows: no background or border of their own,
        // full-width content and a hand cursor. The next two styles set the hover and pressed
        // tints on the template's ContentPresenter, because that element paints the button's
        // background.
        Styles.Add(new Style(x => x.OfType<Button>().Class("workflow-row"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, FindStaticResource("RadiusControl")),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 10, 12, 10)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("workflow-row").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("HoverRowSoftBrush")) }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("workflow-row").Class(":pressed").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("HoverRowBrush")) }
        });
        // Rows marked "inert" keep the row layout but show the normal arrow cursor. The following
        // style cancels the hover and pressed tints, so a non-interactive row gives no clickable
        // feedback.
        Styles.Add(new Style(x => x.OfType<Button>().Class("workflow-row").Class("inert"))
        {
            Setters = { new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Arrow)) }
        });
        // Selectors.Or covers both pointer states with one style. It must stay after the hover and
        // pressed styles above so that its transparent background replaces their tints.
        Styles.Add(new Style(x => Selectors.Or(
            x.OfType<Button>().Class("workflow-row").Class("inert").Class(":pointerover").Template().OfType<ContentPresenter>(),
            x.OfType<Button>().Class("workflow-row").Class("inert").Class(":pressed").Template().OfType<ContentPresenter>()))
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent) }
        });

        // Chips combine the shared chip base with their own hover tint. In the disabled state, the
        // background and border are set back to the normal badge values, so a disabled chip keeps
        // its badge colours instead of the theme's disabled look.
        Styles.Add(BuildChipStyle("workflow-chip"));
        Styles.Add(new Style(x => x.OfType<Button>().Class("workflow-chip").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("BadgeSurfaceBrush")),
                new Setter(ContentPresenter.BorderBrushProperty, new DynamicResourceExtension("OutlineHoverBorderBrush"))
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("workflow-chip").Class(":disabled").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("BadgeSurfaceBrush")),
                new Setter(ContentPresenter.BorderBrushProperty, new DynamicResourceExtension("BadgeBorderBrush"))
            }
        });
        // Chip text defaults to the warning colour. A chip that also carries the "auto" class is
        // dimmed instead, and that style comes second so it overrides this one.
        Styles.Add(new Style(x => x.OfType<Button>().Class("workflow-chip").Descendant().OfType<TextBlock>())
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("WarningTextBrush")) }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("workflow-chip").Class("auto").Descendant().OfType<TextBlock>())
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextDimBrush")) }
        });

        // Runs chips reuse the chip base but have no disabled override and always use dimmed text.
        Styles.Add(BuildChipStyle("workflow-runs-chip"));
        Styles.Add(new Style(x => x.OfType<Button>().Class("workflow-runs-chip").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("BadgeSurfaceBrush")),
                new Setter(ContentPresenter.BorderBrushProperty, new DynamicResourceExtension("OutlineHoverBorderBrush"))
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("workflow-runs-chip").Descendant().OfType<TextBlock>())
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextDimBrush")) }
        });

        // Badges are small bordered labels: 5-pixel corners, thin side padding, vertically
        // centered in their row. The child TextBlock style below sets a 10-point bold font with a
        // 15-pixel line height and ends long text with an ellipsis, so the badge does not grow.
        Styles.Add(new Style(x => x.OfType<Border>().Class("workflow-badge"))
        {
            Setters =
            {
                new Setter(Border.CornerRadiusProperty, new CornerRadius(5)),
                new Setter(Decorator.PaddingProperty, new Thickness(5, 0, 5, 0)),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
            }
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("workflow-badge").Child().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 10d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
                new Setter(TextBlock.LineHeightProperty, 15d),
                new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis)
            }
        });
    }

    /// <summary>
    /// Shared base for chip buttons selected by the given class, so "workflow-chip" and
    /// "workflow-runs-chip" differ only in the styles added after it. Height is fixed at 20 and
    /// both minimums are zeroed, because a larger minimum from the theme would otherwise override
    /// the fixed height. The corner radius is read once, through FindStaticResource, when the style
    /// is built.
    /// </summary>
    private Style BuildChipStyle(string className)
    {
        return new Style(x => x.OfType<Button>().Class(className))
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 20d),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(Layoutable.MinWidthProperty, 0d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(7, 0, 7, 0)),
                new Setter(TemplatedControl.CornerRadiusProperty, FindStaticResource("RadiusChip")),
                new Setter(TemplatedControl.FontSizeProperty, 11d),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Medium),
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("BadgeSurfaceBrush")),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("BadgeBorderBrush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))
            }
        };
    }

    /// <summary>
    /// Builds the top bar as a strip with a bottom border. Its grid gives the title all spare width
    /// ("*") and places three auto-sized action columns after it. The padding set here is rewritten
    /// on every resize by ApplyAutomationHeaderMode.
    /// </summary>
    private Border BuildHeader(INameScope scope)
    {
        AutomationHeader = Named(scope, "AutomationHeader", new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(16, 11, 16, 11)
        });
        Grid.SetRow(AutomationHeader, 0);
        BindResource(AutomationHeader, Border.BorderBrushProperty, "BorderBrush");

        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
            ColumnSpacing = 8
        };

        AutomationHeaderTitle = Named(scope, "AutomationHeaderTitle", new TextBlock
        {
            Text = "Automation",
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        });
        Grid.SetColumn(AutomationHeaderTitle, 0);
        BindResource(AutomationHeaderTitle, TextBlock.ForegroundProperty, "TextHeadingBrush");
        row.Children.Add(AutomationHeaderTitle);

        WorkflowRefreshButton = Named(scope, "WorkflowRefreshButton", new Button
        {
            Content = new LucideIcon { Kind = LucideIconKind.RefreshCw, Size = 14 }
        });
        Grid.SetColumn(WorkflowRefreshButton, 1);
        WorkflowRefreshButton.Classes.Add("icon-flat");
        ToolTip.SetTip(WorkflowRefreshButton, "Refresh");
        AutomationProperties.SetName(WorkflowRefreshButton, "Refresh");
        AutomationProperties.SetAutomationId(WorkflowRefreshButton, "WorkflowRefreshButton");
        // The path resolves against the DataContext. The Retry button in the error banner binds
        // the same RefreshCommand, so both run the same reload.
        WorkflowRefreshButton.Bind(Button.CommandProperty, new Binding("RefreshCommand"));
        row.Children.Add(WorkflowRefreshButton);

        HeaderSuggestWorkflowButton = Named(scope, "HeaderSuggestWorkflowButton", new Button
        {
            Padding = new Thickness(10, 0, 10, 0),
            Height = 28,
            FontSize = 12,
            Content = BuildIconLabel(LucideIconKind.Sparkles, 12, new TextBlock { Text = "Suggest a workflow" })
        });
        Grid.SetColumn(HeaderSuggestWorkflowButton, 2);
        HeaderSuggestWorkflowButton.Classes.Add("outline");
        // This Suggest button shows only while ShowList is true. The empty state carries a
        // separate Suggest button bound to the same command.
        HeaderSuggestWorkflowButton.Bind(IsVisibleProperty, new Binding("ShowList"));
        ToolTip.SetTip(HeaderSuggestWorkflowButton, "Propose a workflow from your Claude Code and Codex prompt history");
        AutomationProperties.SetName(HeaderSuggestWorkflowButton, "Suggest a workflow");
        HeaderSuggestWorkflowButton.Bind(Button.CommandProperty, new Binding("SuggestFromHistoryCommand"));
        row.Children.Add(HeaderSuggestWorkflowButton);

        // Unlike the other header actions, this button gets no Command binding here. The
        // empty-state Create button binds CreateBlankCommand directly.
        CreateWorkflowButton = Named(scope, "CreateWorkflowButton", new Button
        {
            Padding = new Thickness(11, 0, 11, 0),
            Height = 28,
            FontSize = 12,
            Content = BuildIconLabel(LucideIconKind.Plus, 11, new TextBlock { Text = "Create workflow" })
        });
        Grid.SetColumn(CreateWorkflowButton, 3);
        CreateWorkflowButton.Classes.Add("accent");
        AutomationProperties.SetName(CreateWorkflowButton, "Create workflow");
        AutomationProperties.SetAutomationId(CreateWorkflowButton, "CreateWorkflowButton");
        row.Children.Add(CreateWorkflowButton);

        AutomationHeader.Child = row;
        return AutomationHeader;
    }

    /// <summary>
    /// The body stacks two layers in one Panel cell: the loading indicator and the scroller. They
    /// are bound to ShowLoading and its negation, so exactly one of them is visible. Inside the
    /// scroller, one StackPanel holds the sections in a fixed order (error, empty, setup card,
    /// runs, rows, footer), and each section is shown or hidden by its own flag.
    /// </summary>
    private Panel BuildBody(INameScope scope)
    {
        var body = new Panel();
        Grid.SetRow(body, 1);

        WorkflowLibraryLoading = Named(scope, "WorkflowLibraryLoading", new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 14
        });
        WorkflowLibraryLoading.Bind(IsVisibleProperty, new Binding("ShowLoading"));
        WorkflowLibraryLoading.Children.Add(new ProgressBar
        {
            IsIndeterminate = true,
            Width = 200,
            HorizontalAlignment = HorizontalAlignment.Center
        });
        var loadingText = new TextBlock
        {
            Text = "Loading workflows…",
            FontSize = 12.5,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        BindResource(loadingText, TextBlock.ForegroundProperty, "TextMutedBrush");
        WorkflowLibraryLoading.Children.Add(loadingText);
        body.Children.Add(WorkflowLibraryLoading);

        var scroller = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        // The "!" prefix negates the bound boolean, making the scroller the inverse of the loading
        // panel.
        scroller.Bind(IsVisibleProperty, new Binding("!ShowLoading"));

        // A single star column capped at 996 pixels stops the content from widening past that on
        // large views. Horizontal scrolling is disabled, so the content is laid out to the
        // viewport width instead of scrolling sideways.
        var column = new Grid();
        column.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star),
            MaxWidth = 996
        });

        var content = new StackPanel
        {
            Margin = new Thickness(8, 8, 8, 16),
            Spacing = 0
        };
        content.Children.Add(BuildError(scope));
        content.Children.Add(BuildEmpty(scope));

        // A setup in progress is continued from the shell's start card (WorkflowSetupStartCardView).
        var setupCard = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch };
        setupCard.Bind(ContentControl.ContentProperty, new Binding("StartCard"));
        setupCard.Bind(IsVisibleProperty, new Binding("ShowSetupBanner"));
        content.Children.Add(setupCard);

        WorkflowRunsHost = Named(scope, "WorkflowRunsHost", new Panel());
        WorkflowRunsHost.Bind(IsVisibleProperty, new Binding("HasRuns"));
        // The runs view gets the Runs object as its own DataContext, so its bindings resolve
        // against that object and not against this view's model. The host panel hides it while
        // HasRuns is false.
        var runsView = new WorkflowRunsView();
        runsView.Bind(DataContextProperty, new Binding("Runs"));
        WorkflowRunsHost.Children.Add(runsView);
        content.Children.Add(WorkflowRunsHost);

        // The template ignores both the item and the parent and builds a fresh row control per
        // item. The ItemsControl then sets that item as the row's DataContext, so the row's
        // bindings read WorkflowRowViewModel members. Items of any other type do not match this
        // template.
        WorkflowRows = Named(scope, "WorkflowRows", new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<WorkflowRowViewModel>((_, _) => BuildWorkflowRow())
        });
        WorkflowRows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));
        WorkflowRows.Bind(IsVisibleProperty, new Binding("ShowList"));
        content.Children.Add(WorkflowRows);

        content.Children.Add(BuildFooter(scope));

        column.Children.Add(content);
        scroller.Content = column;
        body.Children.Add(scroller);
        return body;
    }

    /// <summary>
    /// Builds the banner shown while ShowError is true: a warning icon, the LoadError text and a
    /// Retry button, laid out in three columns.
    /// </summary>
    private Border BuildError(INameScope scope)
    {
        WorkflowLibraryError = Named(scope, "WorkflowLibraryError", new Border
        {
            Margin = new Thickness(4, 4, 4, 8),
            Padding = new Thickness(10, 8, 10, 8),
            BorderThickness = new Thickness(1)
        });
        // The pattern match skips the assignment when the resource is missing or is not a
        // CornerRadius, which leaves the border with square corners.
        if (FindStaticResource("RadiusControl") is CornerRadius radius)
            WorkflowLibraryError.CornerRadius = radius;
        // The background and border are not bound to view model data. Each binding's Source is the
        // constant NavTone.Red, and the Tone converter turns it into the property's value, with
        // the parameter choosing the tinted fill or the tinted border.
        var toneConverter = FindStaticResource("Tone") as IValueConverter;
        WorkflowLibraryError.Bind(Border.BackgroundProperty, new Binding
        {
            Source = NavTone.Red,
            Converter = toneConverter,
            ConverterParameter = "tint-bg"
        });
        WorkflowLibraryError.Bind(Border.BorderBrushProperty, new Binding
        {
            Source = NavTone.Red,
            Converter = toneConverter,
            ConverterParameter = "tint-border"
        });
        WorkflowLibraryError.Bind(IsVisibleProperty, new Binding("ShowError"));

        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 8
        };

        var icon = new LucideIcon
        {
            Kind = LucideIconKind.TriangleAlert,
            Size = 14,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 1, 0, 0)
        };
        BindResource(icon, LucideIcon.ForegroundProperty, "ToneRedBrush");
        row.Children.Add(icon);

        // Column 1 takes the remaining width and wraps its text, so a long error makes the banner
        // taller while the icon and Retry keep their auto widths.
        var message = new TextBlock
        {
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(message, 1);
        message.Bind(TextBlock.TextProperty, new Binding("LoadError"));
        BindResource(message, TextBlock.ForegroundProperty, "DangerTextBrush");
        row.Children.Add(message);

        WorkflowLibraryRetryButton = Named(scope, "WorkflowLibraryRetryButton", new Button
        {
            Content = "Retry",
            Padding = new Thickness(9, 3, 9, 3),
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center
        });
        Grid.SetColumn(WorkflowLibraryRetryButton, 2);
        WorkflowLibraryRetryButton.Classes.Add("outline");
        WorkflowLibraryRetryButton.Bind(Button.CommandProperty, new Binding("RefreshCommand"));
        row.Children.Add(WorkflowLibraryRetryButton);

        WorkflowLibraryError.Child = row;
        return WorkflowLibraryError;
    }

    /// <summary>
    /// Builds the empty state shown while ShowEmpty is true. MaxWidth 440 keeps the explanatory
    /// copy wrapping in a narrow centered block even on wide views. It offers two actions bound
    /// directly to view model commands: Suggest uses SuggestFromHistoryCommand, the same command as
    /// the header Suggest, and Create uses CreateBlankCommand.
    /// </summary>
    private StackPanel BuildEmpty(INameScope scope)
    {
        WorkflowLibraryEmpty = Named(scope, "WorkflowLibraryEmpty", new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(24, 48, 24, 24),
            Spacing = 10,
            MaxWidth = 440
        });
        WorkflowLibraryEmpty.Bind(IsVisibleProperty, new Binding("ShowEmpty"));

        var iconFrame = new Border
        {
            Width = 44,
            Height = 44,
            HorizontalAlignment = HorizontalAlignment.Center,
            BorderThickness = new Thickness(1)
        };
        // This uses the same fallback as the error banner: without a CornerRadius resource, the
        // icon frame keeps square corners.
        if (FindStaticResource("RadiusCard") is CornerRadius radius)
            iconFrame.CornerRadius = radius;
        BindResource(iconFrame, Border.BackgroundProperty, "InnerPanelBrush");
        BindResource(iconFrame, Border.BorderBrushProperty, "CardBorderBrush");
        var icon = new LucideIcon { Kind = LucideIconKind.Workflow, Size = 20 };
        BindResource(icon, LucideIcon.ForegroundProperty, "TextMutedBrush");
        iconFrame.Child = icon;
        WorkflowLibraryEmpty.Children.Add(iconFrame);

        var title = new TextBlock
        {
            Text = "No workflows yet",
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        BindResource(title, TextBlock.ForegroundProperty, "TextHeadingBrush");
        WorkflowLibraryEmpty.Children.Add(title);

        WorkflowLibraryEmptyCopy = Named(scope, "WorkflowLibraryEmptyCopy", new TextBlock
        {
            Text = "Zensavex reads your Claude Code and Codex prompt history on this computer and asks your own Claude to propose a workflow. Nothing is read until you start.",
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center
        });
        BindResource(WorkflowLibraryEmptyCopy, TextBlock.ForegroundProperty, "TextMutedBrush");
        WorkflowLibraryEmpty.Children.Add(WorkflowLibraryEmptyCopy);

        SuggestWorkflowButton = Named(scope, "SuggestWorkflowButton", new Button
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(12, 0, 12, 0),
            Height = 30,
            FontSize = 12,
            Margin = new Thickness(0, 4, 0, 0),
            Content = BuildIconLabel(LucideIconKind.Sparkles, 12, new TextBlock { Text = "Suggest a workflow" })
        });
        SuggestWorkflowButton.Classes.Add("accent");
        AutomationProperties.SetName(SuggestWorkflowButton, "Suggest a workflow");
        AutomationProperties.SetAutomationId(SuggestWorkflowButton, "SuggestWorkflowButton");
        SuggestWorkflowButton.Bind(Button.CommandProperty, new Binding("SuggestFromHistoryCommand"));
        WorkflowLibraryEmpty.Children.Add(SuggestWorkflowButton);

        EmptyCreateWorkflowButton = Named(scope, "EmptyCreateWorkflowButton", new Button
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(11, 0, 11, 0),
            Height = 28,
            FontSize = 12,
            Content = BuildIconLabel(LucideIconKind.Plus, 11, new TextBlock { Text = "Create workflow" })
        });
        EmptyCreateWorkflowButton.Classes.Add("outline");
        AutomationProperties.SetName(EmptyCreateWorkflowButton, "Create workflow");
        EmptyCreateWorkflowButton.Bind(Button.CommandProperty, new Binding("CreateBlankCommand"));
        WorkflowLibraryEmpty.Children.Add(EmptyCreateWorkflowButton);

        return WorkflowLibraryEmpty;
    }

    /// <summary>
    /// Builds the footer note and the Open folder link, shown with the list. A WrapPanel lets the
    /// link move onto its own line when the note and link do not fit side by side. ApplyFooterMode
    /// switches spacing and alignment when the width is below 560 pixels.
    /// </summary>
    private WrapPanel BuildFooter(INameScope scope)
    {
        WorkflowLibraryFooter = Named(scope, "WorkflowLibraryFooter", new WrapPanel
        {
            ItemSpacing = 6,
            Margin = new Thickness(12, 12, 12, 0)
        });
        WorkflowLibraryFooter.Bind(IsVisibleProperty, new Binding("ShowList"));

        var note = new TextBlock
        {
            Text = "Workflows are YAML files in a folder you can keep in git.",
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(note, TextBlock.ForegroundProperty, "TextMutedBrush");
        WorkflowLibraryFooter.Children.Add(note);

        // Margin, height and alignment are left at their defaults here and are set by
        // ApplyFooterMode on each resize. Until the first resize, the link uses these defaults.
        WorkflowLibraryOpenFolderLink = Named(scope, "WorkflowLibraryOpenFolderLink", new Button
        {
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center,
            Content = new TextBlock { Text = "Open folder" }
        });
        WorkflowLibraryOpenFolderLink.Classes.Add("link");
        AutomationProperties.SetName(WorkflowLibraryOpenFolderLink, "Open folder");
        WorkflowLibraryOpenFolderLink.Bind(Button.CommandProperty, new Binding("OpenFolderCommand"));
        WorkflowLibraryFooter.Children.Add(WorkflowLibraryOpenFolderLink);

        return WorkflowLibraryFooter;
    }

    /// <summary>
    /// Sets the control's Name and registers the control in the scope under the same string. It
    /// returns the control so callers can assign it inline. Each name must be unique within the
    /// scope, and registration must come before scope.Complete.
    /// </summary>
    private static T Named<T>(INameScope scope, string name, T control) where T : Control
    {
        control.Name = name;
        scope.Register(name, control);
        return control;
    }

    /// <summary>
    /// Binds the property to a dynamic resource, so the value is looked up from the target's place
    /// in the tree and updates when the resource changes, for example on a theme switch. This
    /// differs from FindStaticResource, which reads the value once.
    /// </summary>
    private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        target.Bind(property, new DynamicResourceExtension(key));
    }

    /// <summary>
    /// Looks the key up from this control first and falls back to the application's resources. It
    /// returns null when neither has the key or no application exists. The value is taken once at
    /// call time, so later changes to that resource do not reach the setters or properties it was
    /// used for.
    /// </summary>
    private object? FindStaticResource(string key)
    {
        return this.TryFindResource(key, out var value) ? value : Avalonia.Application.Current?.FindResource(key);
    }

    private static TextBlock BuildBoundText(string path)
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding(path));
        return text;
    }

    /// <summary>
    /// Builds a horizontal icon-and-text pair with 6-pixel spacing, both vertically centered. The
    /// caller's TextBlock becomes a child of the new panel, and a control can have only one parent,
    /// so each call needs a fresh TextBlock.
    /// </summary>
    private static StackPanel BuildIconLabel(LucideIconKind kind, double size, TextBlock label)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        panel.Children.Add(new LucideIcon
        {
            Kind = kind,
            Size = size,
            VerticalAlignment = VerticalAlignment.Center
        });
        label.VerticalAlignment = VerticalAlignment.Center;
        panel.Children.Add(label);
        return panel;
    }

    /// <summary>
    /// Both modes read this control's Bounds.Width, so one handler reruns both of them on every
    /// size change.
    /// </summary>
    private void OnRootSizeChanged(object? sender, SizeChangedEventArgs _)
    {
        ApplyAutomationHeaderMode();
        ApplyFooterMode();
    }

    /// <summary>
    /// Keeps Suggest readable at the narrowest rail width by shortening its label before
    /// the action row has to fold below Create workflow.
    /// </summary>
    private void ApplyAutomationHeaderMode()
    {
        // A width of 0, as before the first layout, counts as wide. For example, at 300 pixels the
        // header uses 10-pixel padding, the title "Auto", and the label "Suggest" at 11 points
        // with 8-pixel button padding. At 330 pixels or more, it returns to "Automation" and
        // "Suggest a workflow" at 12 points.
        var compact = Bounds.Width is > 0 and < 330;
        // Both modes keep only the header's one-pixel bottom border, with no side widths.
        AutomationHeader.BorderThickness = compact
            ? new Thickness(0, 0, 0, 1)
            : new Thickness(0, 0, 0, 1);
        AutomationHeader.Padding = compact
            ? new Thickness(10, 10, 10, 10)
            : new Thickness(16, 11, 16, 11);
        AutomationHeaderTitle.Text = compact ? "Auto" : "Automation";
        // The button content is rebuilt on every call and replaces the panel created in
        // BuildHeader. The wide values here repeat the ones set there, so the header looks the
        // same before and after the first resize.
        HeaderSuggestWorkflowButton.Content = BuildSuggestHeaderContent(compact ? "Suggest" : "Suggest a workflow");
        HeaderSuggestWorkflowButton.Padding = compact
            ? new Thickness(8, 0, 8, 0)
            : new Thickness(10, 0, 10, 0);
        HeaderSuggestWorkflowButton.FontSize = compact ? 11 : 12;
    }

    /// <summary>
    /// The footer switches to wrapped mode below 560 pixels, and 0 again counts as wide. For
    /// example, at 500 pixels the items get no spacing, and the link loses its 2-pixel top margin,
    /// takes a fixed 24-pixel height and aligns left. At 600 pixels the spacing is 6, and the
    /// link's height is NaN, meaning automatic size, and it stretches.
    /// </summary>
    private void ApplyFooterMode()
    {
        var width = Bounds.Width;
        var wrapped = width is > 0 and < 560;

        WorkflowLibraryFooter.ItemSpacing = wrapped ? 0 : 6;
        // The footer margin and the link padding are the same in both modes. Zero padding makes
        // the link text start at the button's edge.
        WorkflowLibraryFooter.Margin = new Thickness(12, 12, 12, 0);
        WorkflowLibraryOpenFolderLink.Margin = wrapped ? new Thickness(0) : new Thickness(0, 2, 0, 0);
        WorkflowLibraryOpenFolderLink.Height = wrapped ? 24 : double.NaN;
        WorkflowLibraryOpenFolderLink.HorizontalAlignment = wrapped
            ? Avalonia.Layout.HorizontalAlignment.Left
            : Avalonia.Layout.HorizontalAlignment.Stretch;
        WorkflowLibraryOpenFolderLink.HorizontalContentAlignment = wrapped
            ? Avalonia.Layout.HorizontalAlignment.Left
            : Avalonia.Layout.HorizontalAlignment.Stretch;
        WorkflowLibraryOpenFolderLink.Padding = new Thickness(0);
    }

    /// <summary>
    /// Gives the compact Suggest action its own icon and text instead of borrowing the full
    /// automation header template's copy and spacing.
    /// </summary>
    private static Control BuildSuggestHeaderContent(string text)
    {
        var panel = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
        panel.Children.Add(new Lucide.Avalonia.LucideIcon
        {
            Kind = Lucide.Avalonia.LucideIconKind.Sparkles,
            Size = 12,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        });
        panel.Children.Add(new TextBlock
        {
            Text = text,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        });
        return panel;
    }
}
