/*
 * Builds the workflow run page entirely in code, with no XAML, and binds every element to
 * properties of the data context by name. The constructor calls InitializeComponent, which
 * registers two deferred converters, adds the page-local styles and stacks the header,
 * current-stage strip, notices, question host, webhook origin card and load error along the top of
 * a DockPanel. The stage list and diagram fill the remaining space. Each element is named and
 * registered in one NameScope, which is attached and completed last. The named elements are kept
 * in fields, and the diagram presenter receives its child only after the tree exists.
 */
using System.Windows.Input;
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
using Avalonia.Threading;
using Zensavex.App.ViewModels;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

public partial class WorkflowRunPageView : UserControl
{
    /// <summary>
    /// References to the named elements, assigned while the tree is built; each is null until
    /// InitializeComponent has run.
    /// </summary>
    private Border? runHeader;
    private ToggleButton? diagramToggle;
    private Button? backButton;
    private TextBlock? workflowName;
    private TextBlock? title;
    private Border? phase;
    private Button? nowStrip;
    private TextBlock? answeredElsewhere;
    private Border? originCard;
    private TextBlock? originSource;
    private TextBlock? originUntrusted;
    private TextBlock? originInputs;
    private Button? resendAnswer;
    private TextBlock? answerStatus;
    private TextBlock? answerResult;
    private TextBlock? error;
    private ScrollViewer? stagesScroller;
    private ItemsControl? stages;
    private Panel? diagramTab;
    private Decorator? diagramPresenter;

    /// <summary>
    /// InitializeComponent must run first, because BuildBody is what assigns diagramPresenter; that
    /// is why the null-forgiving operator on the next line holds.
    /// </summary>
    public WorkflowRunPageView()
    {
        InitializeComponent();
        diagramPresenter!.Child = WorkflowSurfaceHosting.For("Diagram");
    }

    /// <summary>
    /// Order matters here: the deferred converters must be registered before FindResource("Tone")
    /// forces one to be created, and the styles are added before the elements they target. In the
    /// root DockPanel every child but the last is docked Top in insertion order: header, now strip,
    /// answered-elsewhere notice, question host, origin card, load error. The body panel is added
    /// last and undocked, so it fills whatever height is left. The NameScope is attached and
    /// completed only after every Named call has registered into it.
    /// </summary>
    private void InitializeComponent()
    {
        var scope = new NameScope();

        var resources = (ResourceDictionary)Resources;
        resources.AddDeferred("Tone", _ => Templates.BuildNavToneBrushConverter(null!));
        resources.AddDeferred("NodeBrush", _ => Templates.BuildWorkflowNodeBrushConverter(null!));

        AddStyles();

        var tone = this.FindResource("Tone") as IValueConverter;

        var root = new DockPanel();
        root.Children.Add(BuildHeader(scope, tone));
        root.Children.Add(BuildNowStrip(scope));

        answeredElsewhere = Named(scope, "WorkflowRunAnsweredElsewhere", new TextBlock
        {
            Margin = new Thickness(16, 4),
            FontSize = 12,
        });
        DockPanel.SetDock(answeredElsewhere, Dock.Top);
        answeredElsewhere.Bind(TextBlock.TextProperty, new Binding("AnsweredElsewhere"));
        answeredElsewhere.Bind(IsVisibleProperty, new Binding("HasAnsweredElsewhere"));
        answeredElsewhere.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMutedBrush"));
        root.Children.Add(answeredElsewhere);

        var answerHost = Named(scope, "WorkflowRunAnswerHost", new ContentControl());
        DockPanel.SetDock(answerHost, Dock.Top);
        answerHost.Bind(ContentControl.ContentProperty, new Binding("Question"));
        answerHost.Bind(IsVisibleProperty, new Binding("HasQuestion"));
        answerHost.DataTemplates.Add(new FuncDataTemplate<WorkflowRunQuestionViewModel>((_, _) => BuildAnswerCard()));
        root.Children.Add(answerHost);

        root.Children.Add(BuildOrigin(scope));

        error = Named(scope, "WorkflowRunError", new TextBlock
        {
            Margin = new Thickness(16, 12),
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
        });
        DockPanel.SetDock(error, Dock.Top);
        error.Bind(TextBlock.TextProperty, new Binding("LoadError"));
        error.Bind(IsVisibleProperty, new Binding("HasLoadError"));
        error.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("DangerTextBrush"));
        root.Children.Add(error);

        root.Children.Add(BuildBody(scope));

        Content = new Border
        {
            Classes = { "git-card" },
            Child = root,
        };

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    /// <summary>
    /// Adds page-local styles keyed on style classes, so these rules apply only inside this view.
    /// Later rules with added classes refine the general rule for the same class, changing only the
    /// setters they list.
    /// </summary>
    private void AddStyles()
    {
        // Base card look for stage borders. The corner radius is read once from application
        // resources through StaticResource, so it does not follow later changes to the resource.
        Styles.Add(new Style(x => x.OfType<Border>().Class("run-stage"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SurfaceBrush")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("CardBorderBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, StaticResource("RadiusCard")),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 8)),
            },
        });
        // A stage border carrying both run-stage and current keeps every base setter but swaps its
        // border to the accent brush.
        Styles.Add(new Style(x => x.OfType<Border>().Class("run-stage").Class("current"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("AccentBrush")),
            },
        });
        // A run-stage border that also has the other class drops its surface fill and keeps the
        // border and spacing.
        Styles.Add(new Style(x => x.OfType<Border>().Class("run-stage").Class("other"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Brushes.Transparent),
            },
        });
        // Flattens stage header buttons into full-width, transparent click rows with a hand
        // cursor. Both the button and its content stretch, so the whole row width is clickable.
        Styles.Add(new Style(x => x.OfType<Button>().Class("run-stage-header"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(TemplatedControl.CornerRadiusProperty, StaticResource("RadiusCard")),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            },
        });
        // The ":pointerover" class matches the hover pseudo-class.
        // Template().OfType<ContentPresenter>() reaches into the button's own template, so the
        // hover fill is painted on the inner presenter rather than on the button's Background.
        Styles.Add(new Style(x => x.OfType<Button>().Class("run-stage-header").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("HoverRowSoftBrush")),
            },
        });
        // Fixed 26×26 rounded tile, vertically centred in its row.
        Styles.Add(new Style(x => x.OfType<Border>().Class("run-tile"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 26d),
                new Setter(Layoutable.HeightProperty, 26d),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(7)),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            },
        });
        // Pill-shaped badge. Its text styling comes from the next rule, which targets only the
        // badge's direct TextBlock child.
        Styles.Add(new Style(x => x.OfType<Border>().Class("run-badge"))
        {
            Setters =
            {
                new Setter(Border.CornerRadiusProperty, new CornerRadius(5)),
                new Setter(Decorator.PaddingProperty, new Thickness(5, 0)),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            },
        });
        // Child() limits this to a TextBlock that is the immediate child of a run-badge border,
        // such as phaseText inside the phase badge. The phase text's bound Foreground is left to
        // its own binding. Long text is cut with an ellipsis.
        Styles.Add(new Style(x => x.OfType<Border>().Class("run-badge").Child().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 10d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
                new Setter(TextBlock.LineHeightProperty, 15d),
                new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis),
            },
        });
        // Small label chip with a badge background, nudged down 1 pixel and aligned to the top of
        // its row.
        Styles.Add(new Style(x => x.OfType<Border>().Class("run-origin"))
        {
            Setters =
            {
                new Setter(Border.CornerRadiusProperty, new CornerRadius(4)),
                new Setter(Decorator.PaddingProperty, new Thickness(4, 0)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 1, 0, 0)),
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("BadgeSurfaceBrush")),
            },
        });
        // Dim, bold 9.5-point text for the origin chip's direct TextBlock child.
        Styles.Add(new Style(x => x.OfType<Border>().Class("run-origin").Child().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 9.5),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextDimBrush")),
            },
        });
        // More specific variant for origin chips that also carry the agent class: only the text
        // colour changes, to the orange tone.
        Styles.Add(new Style(x => x.OfType<Border>().Class("run-origin").Class("agent").Child().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("ToneOrangeBrush")),
            },
        });
        // Compact 26-pixel chip buttons. The right and bottom margins space them apart when
        // several sit side by side or wrap.
        Styles.Add(new Style(x => x.OfType<Button>().Class("run-chip"))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 0)),
                new Setter(Layoutable.HeightProperty, 26d),
                new Setter(TemplatedControl.FontSizeProperty, 12d),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 6, 6)),
            },
        });
    }

    /// <summary>
    /// Builds the top header: a DockPanel row of controls above the run's link list. The caller
    /// passes in the Tone converter used for the phase badge colours.
    /// </summary>
    private Border BuildHeader(INameScope scope, IValueConverter? tone)
    {
        // Opens the read-only diagram. Its visibility and checked state both come from the view
        // model.
        diagramToggle = Named(scope, "WorkflowRunDiagramToggle", new ToggleButton
        {
            Classes = { "outline" },
            Padding = new Thickness(10, 0),
            Height = 26,
            FontSize = 12,
            Margin = new Thickness(8, 0, 0, 0),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    new LucideIcon { Kind = LucideIconKind.Workflow, Size = 12, VerticalAlignment = VerticalAlignment.Center },
                    new TextBlock { Text = "Full diagram", VerticalAlignment = VerticalAlignment.Center },
                },
            },
        });
        // Right-docked children are placed from the right edge inward in insertion order, so this
        // toggle sits at the far right and the phase badge sits just left of it.
        DockPanel.SetDock(diagramToggle, Dock.Right);
        diagramToggle.Bind(IsVisibleProperty, new Binding("CanShowDiagram"));
        // TwoWay, so clicking the toggle writes IsDiagramShown back to the view model. The diagram
        // tab's visibility binding then reacts to that change.
        diagramToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsDiagramShown") { Mode = BindingMode.TwoWay });
        ToolTip.SetTip(diagramToggle, "The whole workflow, read only, with this run's state on each node");
        AutomationProperties.SetAutomationId(diagramToggle, "WorkflowRunDiagramToggle");

        // All three phase badge bindings read PhaseTone through the same converter and differ only
        // in ConverterParameter: text, background or border.
        var phaseText = new TextBlock();
        phaseText.Bind(TextBlock.TextProperty, new Binding("PhaseText"));
        phaseText.Bind(TextBlock.ForegroundProperty, ToneBinding(tone, "tint-text"));

        phase = Named(scope, "WorkflowRunPhase", new Border
        {
            Classes = { "run-badge" },
            Margin = new Thickness(8, 0, 0, 0),
            Child = phaseText,
        });
        DockPanel.SetDock(phase, Dock.Right);
        phase.Bind(Border.BackgroundProperty, ToneBinding(tone, "tint-bg"));
        phase.Bind(Border.BorderBrushProperty, ToneBinding(tone, "tint-border"));

        // Width NaN means automatic size in Avalonia, so this button sizes to its "‹ Automation"
        // text. A local value also takes precedence over any width set by a style.
        backButton = Named(scope, "WorkflowRunBackButton", new Button
        {
            Classes = { "icon-flat" },
            Width = double.NaN,
            Padding = new Thickness(6, 0),
            Content = "‹ Automation",
        });
        DockPanel.SetDock(backButton, Dock.Left);
        ToolTip.SetTip(backButton, "Back to the workflow library");
        AutomationProperties.SetAutomationId(backButton, "WorkflowRunBackButton");
        backButton.Bind(Button.CommandProperty, new Binding("BackCommand"));

        var separator = new TextBlock
        {
            Text = "/",
            FontSize = 13,
            Margin = new Thickness(6, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(separator, Dock.Left);
        separator.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextFaintBrush"));

        // The title and workflow name are stacked and added last to the header DockPanel, so they
        // fill the space between the left and right docked controls. Ellipsis trimming keeps long
        // names from pushing the buttons out.
        title = Named(scope, "WorkflowRunTitle", new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextHeadingBrush"));

        workflowName = Named(scope, "WorkflowRunWorkflowName", new TextBlock
        {
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        workflowName.Bind(TextBlock.TextProperty, new Binding("WorkflowName"));
        workflowName.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMutedBrush"));

        var titles = new StackPanel
        {
            Spacing = 0,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { title, workflowName },
        };

        // The items panel and link template are produced by the shared Templates builders through
        // the lambdas, so a fresh control is made whenever one is needed. The list hides itself
        // when HasLinks is false.
        var links = Named(scope, "WorkflowRunLinks", new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)Templates.BuildItemsPanel(null!)),
            ItemTemplate = new FuncDataTemplate<WorkflowRunLinkViewModel>((_, _) => (Control)Templates.BuildLinkItem(null!)),
        });
        links.Bind(ItemsControl.ItemsSourceProperty, new Binding("Links"));
        links.Bind(IsVisibleProperty, new Binding("HasLinks"));

        // The root DockPanel gives the header a 1-pixel bottom rule using the BorderBrush
        // resource, which stays dynamic.
        runHeader = Named(scope, "WorkflowRunHeader", new Border
        {
            Padding = new Thickness(16, 10),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    new DockPanel { Children = { diagramToggle, phase, backButton, separator, titles } },
                    links,
                },
            },
        });
        DockPanel.SetDock(runHeader, Dock.Top);
        runHeader.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderBrush"));
        return runHeader;
    }

    /// <summary>
    /// Full-width flat button showing the current stage text. Clicking it runs
    /// RevealCurrentCommand, and it is visible only while HasNow is true.
    /// </summary>
    private Button BuildNowStrip(INameScope scope)
    {
        var nowIcon = new LucideIcon
        {
            Kind = LucideIconKind.CircleDot,
            Size = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        nowIcon.Bind(LucideIcon.ForegroundProperty, new DynamicResourceExtension("AccentBrush"));

        var nowText = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        nowText.Bind(TextBlock.TextProperty, new Binding("NowText"));
        nowText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush"));

        // Square corners and left-aligned content make the button read as a strip across the page
        // rather than as a button.
        nowStrip = Named(scope, "WorkflowRunNowStrip", new Button
        {
            Classes = { "icon-flat" },
            Width = double.NaN,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(16, 7),
            CornerRadius = new CornerRadius(0),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 7,
                Children = { nowIcon, nowText },
            },
        });
        DockPanel.SetDock(nowStrip, Dock.Top);
        nowStrip.Bind(IsVisibleProperty, new Binding("HasNow"));
        ToolTip.SetTip(nowStrip, "Show the current stage");
        AutomationProperties.SetAutomationId(nowStrip, "WorkflowRunNowStrip");
        nowStrip.Bind(Button.CommandProperty, new Binding("RevealCurrentCommand"));
        return nowStrip;
    }

    /// <summary>
    /// Builds the webhook origin card. It holds the source and request, the incoming inputs marked
    /// untrusted, and the answer section. The whole card is shown only when HasOrigin is true.
    /// </summary>
    private Border BuildOrigin(INameScope scope)
    {
        originSource = Named(scope, "WorkflowRunOriginSource", new TextBlock
        {
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
        });
        originSource.Bind(TextBlock.TextProperty, new Binding("OriginSource"));

        var originDetail = new TextBlock
        {
            Classes = { "mono", "secondary" },
            FontSize = 11.5,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        originDetail.Bind(TextBlock.TextProperty, new Binding("OriginRequest"));

        // A fixed warning label in the warning colour. It lives inside the inputs panel, so it
        // appears and disappears with the inputs.
        originUntrusted = Named(scope, "WorkflowRunOriginUntrusted", new TextBlock
        {
            Text = "INPUT · untrusted: it came from outside this computer",
            Classes = { "section-header" },
        });
        originUntrusted.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("WarningTextBrush"));

        // SelectableTextBlock derives from TextBlock, which lets the field type and
        // TextBlock.TextProperty binding work while the user can still select and copy the raw
        // inputs.
        originInputs = Named(scope, "WorkflowRunOriginInputs", new SelectableTextBlock
        {
            Classes = { "mono" },
            FontSize = 11.5,
        });
        originInputs.Bind(TextBlock.TextProperty, new Binding("OriginInputs"));

        // The scroller caps the inputs at 140 pixels and scrolls both ways, so a large payload
        // does not push the stage list off the page.
        var inputs = new StackPanel
        {
            Spacing = 3,
            Children =
            {
                originUntrusted,
                new ScrollViewer
                {
                    MaxHeight = 140,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Content = originInputs,
                },
            },
        };
        inputs.Bind(IsVisibleProperty, new Binding("HasOriginInputs"));

        // Resend is docked right beside the ANSWER header. It carries both a command and an
        // IsEnabled binding to CanResendAnswer, which controls whether it is enabled.
        resendAnswer = Named(scope, "WorkflowRunResendAnswer", new Button
        {
            Classes = { "outline" },
            Content = "Resend",
        });
        DockPanel.SetDock(resendAnswer, Dock.Right);
        resendAnswer.Bind(Button.CommandProperty, new Binding("ResendAnswerCommand"));
        resendAnswer.Bind(IsEnabledProperty, new Binding("CanResendAnswer"));
        ToolTip.SetTip(resendAnswer, "Send the same answer again (the same id and body), after the Zensavex server allows it");

        answerStatus = Named(scope, "WorkflowRunAnswerStatus", new TextBlock
        {
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
        });
        answerStatus.Bind(TextBlock.TextProperty, new Binding("AnswerStatus"));

        var answerDetail = new TextBlock
        {
            Classes = { "mono", "secondary" },
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
        };
        answerDetail.Bind(TextBlock.TextProperty, new Binding("AnswerDelivery"));

        // The answer result is also selectable mono text. Its scroller appears only when
        // HasAnswerResult is true.
        answerResult = Named(scope, "WorkflowRunAnswerResult", new SelectableTextBlock
        {
            Classes = { "mono" },
            FontSize = 11.5,
        });
        answerResult.Bind(TextBlock.TextProperty, new Binding("AnswerResult"));

        var resultScroller = new ScrollViewer
        {
            MaxHeight = 140,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = answerResult,
        };
        resultScroller.Bind(IsVisibleProperty, new Binding("HasAnswerResult"));

        var answer = new StackPanel
        {
            Spacing = 3,
            Children =
            {
                new DockPanel
                {
                    // The resend button is docked Right and the header text is the last child, so
                    // the text fills the rest of the row.
                    Children =
                    {
                        resendAnswer,
                        new TextBlock
                        {
                            Classes = { "section-header" },
                            Text = "ANSWER",
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                    },
                },
                answerStatus,
                answerDetail,
                resultScroller,
            },
        };
        // The answer section uses HasQuestion, the same flag as the question host above the card,
        // so both show or hide together.
        answer.Bind(IsVisibleProperty, new Binding("HasQuestion"));

        // The border colour comes from a dynamic resource, so it follows theme changes. Margins
        // and corners are local values set here.
        originCard = Named(scope, "WorkflowRunOrigin", new Border
        {
            Margin = new Thickness(12, 8, 12, 4),
            Padding = new Thickness(12, 10),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Child = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    new TextBlock { Classes = { "section-header" }, Text = "WEBHOOK" },
                    originSource,
                    originDetail,
                    inputs,
                    answer,
                },
            },
        });
        DockPanel.SetDock(originCard, Dock.Top);
        originCard.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderSoftBrush"));
        originCard.Bind(IsVisibleProperty, new Binding("HasOrigin"));
        return originCard;
    }

    /// <summary>
    /// Returns a Panel that overlays the stage list and the diagram tab in the same space. Their
    /// visibility bindings decide which one is seen.
    /// </summary>
    private Panel BuildBody(INameScope scope)
    {
        // Each stage view model is turned into a control by BuildStage through the typed data
        // template.
        stages = Named(scope, "WorkflowRunStages", new ItemsControl
        {
            Margin = new Thickness(12, 10, 16, 12),
            ItemTemplate = new FuncDataTemplate<WorkflowRunStageViewModel>((_, _) => BuildStage()),
        });
        stages.Bind(ItemsControl.ItemsSourceProperty, new Binding("Stages"));

        // Horizontal scrolling is disabled, so stage cards are measured to the viewport width
        // instead of growing sideways.
        stagesScroller = Named(scope, "WorkflowRunStagesScroller", new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = stages,
        });
        // A leading "!" in an Avalonia binding path negates the boolean, so the stage list shows
        // only when that property is false.
        stagesScroller.Bind(IsVisibleProperty, new Binding("!IsDiagramOpen"));

        // Left empty here; the constructor puts the diagram surface into it once the tree is
        // built.
        diagramPresenter = Named(scope, "WorkflowRunDiagramPresenter", new Decorator());

        diagramTab = Named(scope, "WorkflowRunDiagramTab", new Panel
        {
            Children = { diagramPresenter },
        });
        diagramTab.Bind(IsVisibleProperty, new Binding("IsDiagramShown"));

        return new Panel
        {
            Children = { stagesScroller, diagramTab },
        };
    }

    /// <summary>
    /// Shared by the three phase badge bindings. A null converter passes PhaseTone through
    /// unchanged.
    /// </summary>
    private static Binding ToneBinding(IValueConverter? tone, string part) =>
        new("PhaseTone") { Converter = tone, ConverterParameter = part };

    /// <summary>
    /// One-time lookup in application resources. It yields null when there is no current
    /// Application or the key is missing, and it does not update if the resource changes later.
    /// </summary>
    private static object? StaticResource(string key) => Avalonia.Application.Current?.FindResource(key);

    /// <summary>
    /// Sets the element's Name and registers it under that name in the page scope. This must happen
    /// before scope.Complete() at the end of InitializeComponent, and each name is used once in
    /// this view.
    /// </summary>
    private static T Named<T>(INameScope scope, string name, T element) where T : StyledElement
    {
        element.Name = name;
        scope.Register(name, element);
        return element;
    }
}
