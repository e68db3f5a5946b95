/*
 * Builds the getting-started checklist's visual tree in C#: a header with progress text and a
 * close button, a required-steps section, an optional-steps section and a dismiss footer. Nearly
 * every dynamic value, visibility flag and command is attached through the Bound helper as a path
 * binding against the control's DataContext. The Attention helper toggles an "attention" style
 * class from a boolean path. Controls that need stable names go through a local Named function
 * that registers them in one NameScope, which is attached to the view and completed only after the
 * whole tree is built. Checklist items and status lines are rendered through data templates that
 * delegate to BuildChecklistItem, BuildStatusLine and BuildStatusLinesPanel.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Zensavex.App.ViewModels.Onboarding;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

public partial class GettingStartedChecklistView : UserControl
{
    /// <summary>
    /// Builds the checklist layout: header, required steps, optional steps and the dismiss footer.
    /// </summary>
    void BuildLayout()
    {
        // One scope collects every control passed through Named. It is attached to the view and
        // completed only at the end of BuildLayout, so lookups by these names work once the tree
        // is finished.
        var nameScope = new NameScope();

        // Sets the control's Name and registers it under that same name in the shared scope, then
        // returns the control so calls can nest inside object initializers. Each name must be
        // unique within this scope, because the scope rejects a different control registered under
        // a name already in use.
        T Named<T>(T control, string name) where T : StyledElement
        {
            control.Name = name;
            nameScope.Register(name, control);
            return control;
        }

        // Any content whose value is a ChecklistItemViewModel is rendered through this template,
        // such as the AgentsItem and ProjectItem content controls and the non-current
        // FirstAgentItem content control below. The lambda ignores the item and scope arguments.
        // The presenter gives the built control the item as its DataContext, so BuildChecklistItem
        // only has to create bindings, not read values.
        this.DataTemplates.Add(new FuncDataTemplate<ChecklistItemViewModel>((item, scope) => this.BuildChecklistItem()));

        // Header
        var closeButton = Named(new Button
        {
            [Grid.ColumnProperty] = 1,
            Classes = { "icon-flat" },
            VerticalAlignment = VerticalAlignment.Top,
            Content = new LucideIcon { Kind = LucideIconKind.X, Size = 14 },
        }, "ChecklistCloseButton");
        // The button shows only an X icon, so an automation name is set explicitly for screen
        // readers.
        AutomationProperties.SetName(closeButton, "Close");
        // CloseCommand is resolved on the DataContext like every other path here; nothing in this
        // method sets the DataContext itself.
        Bound(closeButton, Button.CommandProperty, "CloseCommand");

        // The '*' column gives the heading stack the remaining width, while the close button sits
        // in an Auto column on the right and stays sized to its icon.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(10, 0, 0, 6),
            Children =
            {
                new StackPanel
                {
                    // The indexer syntax in the initializer sets the Grid.Column attached property
                    // on the child.
                    [Grid.ColumnProperty] = 0,
                    Spacing = 1,
                    Children =
                    {
                        new TextBlock { Classes = { "checklist-heading" }, Text = "Getting started" },
                        Bound(
                            Named(new TextBlock { Classes = { "checklist-subheading" } }, "ChecklistProgressText"),
                            TextBlock.TextProperty,
                            "ProgressText"),
                    },
                },
                closeButton,
            },
        };

        // Required steps
        var agentsItem = Bound(
            Named(new ContentControl(), "ChecklistAgentsItem"),
            ContentControl.ContentProperty,
            "AgentsItem");

        // Status lines are shown as a templated list beneath the agents item, and the 34-unit left
        // margin indents them relative to the item rows. The item template ignores its arguments
        // for the same reason as the checklist template above. The panel is supplied by
        // BuildStatusLinesPanel.
        var statusLines = Named(new ItemsControl
        {
            Margin = new Thickness(34, 0, 10, 4),
            ItemsPanel = new FuncTemplate<Panel?>(() => this.BuildStatusLinesPanel()),
            ItemTemplate = new FuncDataTemplate<ChecklistStatusLineViewModel>((line, scope) => this.BuildStatusLine()),
        }, "ChecklistStatusLines");
        // If StatusLines is null or empty, the list renders no rows.
        Bound(statusLines, ItemsControl.ItemsSourceProperty, "StatusLines");

        var projectItem = Bound(
            Named(new ContentControl(), "ChecklistProjectItem"),
            ContentControl.ContentProperty,
            "ProjectItem");

        // Actionable form of the current first-agent step: icon, title, optional detail and a
        // chevron, all inside one button whose command comes from the item. The icon and the title
        // both join the attention class from FirstAgentItem.NeedsAttention. The detail line
        // collapses when HasDetail is false, so an empty detail leaves no blank row.
        var firstAgentButton = Named(new Button
        {
            Classes = { "checklist-step" },
            Content = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                ColumnSpacing = 11,
                Children =
                {
                    Attention(
                        new LucideIcon { [Grid.ColumnProperty] = 0, Classes = { "checklist-mark" }, Kind = LucideIconKind.Circle },
                        "FirstAgentItem.NeedsAttention"),
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        Spacing = 2,
                        Children =
                        {
                            Bound(
                                Attention(new TextBlock { Classes = { "checklist-item-title", "current" } }, "FirstAgentItem.NeedsAttention"),
                                TextBlock.TextProperty,
                                "FirstAgentItem.Title"),
                            Bound(
                                Bound(new TextBlock { Classes = { "checklist-item-detail" } }, TextBlock.TextProperty, "FirstAgentItem.Detail"),
                                Visual.IsVisibleProperty,
                                "FirstAgentItem.HasDetail"),
                        },
                    },
                    new LucideIcon { [Grid.ColumnProperty] = 2, Classes = { "checklist-chevron" }, Kind = LucideIconKind.ChevronRight },
                },
            },
        }, "ChecklistFirstAgentButton");
        // This button and the progress grid below are separate rows governed by IsActionable and
        // IsInProgress. Nothing here makes them exclusive, so the view model's flags decide
        // whether one, both or neither is visible.
        Bound(firstAgentButton, Visual.IsVisibleProperty, "FirstAgentItem.IsActionable");
        Bound(firstAgentButton, Button.CommandProperty, "FirstAgentItem.Command");

        // Non-clickable form of the same step, shown while the first agent is in progress. It
        // repeats the icon, title and detail bindings without a chevron, and only this copy of the
        // title is given a name.
        var firstAgentProgress = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 11,
            Margin = new Thickness(10, 9, 10, 0),
            Children =
            {
                Attention(
                    new LucideIcon { [Grid.ColumnProperty] = 0, Classes = { "checklist-mark" }, Kind = LucideIconKind.Circle },
                    "FirstAgentItem.NeedsAttention"),
                new StackPanel
                {
                    [Grid.ColumnProperty] = 1,
                    Spacing = 2,
                    Children =
                    {
                        Bound(
                            Attention(
                                Named(new TextBlock { Classes = { "checklist-item-title", "current" } }, "ChecklistFirstAgentTitle"),
                                "FirstAgentItem.NeedsAttention"),
                            TextBlock.TextProperty,
                            "FirstAgentItem.Title"),
                        Bound(
                            Bound(new TextBlock { Classes = { "checklist-item-detail" } }, TextBlock.TextProperty, "FirstAgentItem.Detail"),
                            Visual.IsVisibleProperty,
                            "FirstAgentItem.HasDetail"),
                    },
                },
            },
        };
        Bound(firstAgentProgress, Visual.IsVisibleProperty, "FirstAgentItem.IsInProgress");

        // Answers to the launch question; each button sits in its own column of the equal-width
        // grid below.
        var runningButton = Named(new Button
        {
            [Grid.ColumnProperty] = 0,
            Classes = { "outline", "getting-started-answer" },
            Content = "It's running",
        }, "ChecklistRunningButton");
        Bound(runningButton, Button.CommandProperty, "ConfirmRunningCommand");

        var didNotStartButton = Named(new Button
        {
            [Grid.ColumnProperty] = 1,
            Classes = { "outline", "getting-started-answer" },
            Content = "It didn't start",
        }, "ChecklistDidNotStartButton");
        Bound(didNotStartButton, Button.CommandProperty, "ReportDidNotStartCommand");

        // Shown only when ShowLaunchAnswers is true. It holds the LaunchQuestion text followed by
        // two buttons in '*,*' columns, so each answer gets half of the available width.
        var launchAnswers = Named(new StackPanel
        {
            Spacing = 8,
            Margin = new Thickness(34, 0, 10, 10),
            Children =
            {
                Bound(new TextBlock { Classes = { "checklist-item-detail" } }, TextBlock.TextProperty, "LaunchQuestion"),
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,*"),
                    ColumnSpacing = 8,
                    Children = { runningButton, didNotStartButton },
                },
            },
        }, "ChecklistLaunchAnswers");
        Bound(launchAnswers, Visual.IsVisibleProperty, "ShowLaunchAnswers");

        var launchLineGlyph = new LucideIcon { [Grid.ColumnProperty] = 0, Classes = { "first-launch-line-glyph" } };
        // Passing false as the fallback turns the attention class off whenever LaunchLine is null
        // or the path cannot be resolved.
        Attention(launchLineGlyph, "LaunchLine.NeedsAttention", false);
        // Kind falls back to CirclePause when LaunchLine.Icon cannot be resolved, so the glyph
        // column still shows an icon.
        Bound(launchLineGlyph, LucideIcon.KindProperty, "LaunchLine.Icon", LucideIconKind.CirclePause);

        var lineActionButton = Named(new Button
        {
            [Grid.ColumnProperty] = 0,
            Classes = { "accent", "first-launch-line-action" },
        }, "ChecklistLineActionButton");
        // HasAction falls back to false and the label to an empty string, so a missing LaunchLine
        // hides the action button instead of leaving it with an unresolved value.
        Bound(lineActionButton, Visual.IsVisibleProperty, "LaunchLine.HasAction", false);
        Bound(lineActionButton, ContentControl.ContentProperty, "LaunchLine.ActionLabel", string.Empty);
        // The command is bound on the root context, not on LaunchLine, so the same
        // LaunchLineActionCommand serves whatever line is currently shown.
        Bound(lineActionButton, Button.CommandProperty, "LaunchLineActionCommand");

        var copyTaskButton = Named(new Button
        {
            Classes = { "outline", "first-launch-line-action" },
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    new LucideIcon
                    {
                        Kind = LucideIconKind.Copy,
                        Size = 12,
                        StrokeWidth = 1.9,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                    new TextBlock { Text = "Copy task", VerticalAlignment = VerticalAlignment.Center },
                },
            },
        }, "ChecklistCopyTaskButton");
        Bound(copyTaskButton, Button.CommandProperty, "CopyTaskCommand");
        // The content is a panel rather than plain text, so the automation name is set explicitly.
        // The help text carries the delivery text and falls back to an empty string.
        AutomationProperties.SetName(copyTaskButton, "Copy task");
        Bound(copyTaskButton, AutomationProperties.HelpTextProperty, "LaunchLine.DeliveryText", string.Empty);

        // Delivery block: an arrow glyph with LaunchLine.DeliveryText centred above the copy
        // button. The whole block is hidden when HasDelivery is false or LaunchLine is missing.
        var delivery = new StackPanel
        {
            [Grid.ColumnProperty] = 1,
            Spacing = 4,
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 5,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Children =
                    {
                        new LucideIcon { Classes = { "first-launch-delivery-glyph" }, Kind = LucideIconKind.ArrowUpRight },
                        Bound(
                            new TextBlock { Classes = { "first-launch-line-delivery" } },
                            TextBlock.TextProperty,
                            "LaunchLine.DeliveryText",
                            string.Empty),
                    },
                },
                copyTaskButton,
            },
        };
        Bound(delivery, Visual.IsVisibleProperty, "LaunchLine.HasDelivery", false);

        // Launch status line. The top grid holds the glyph plus the title and message, and the
        // lower grid places the action button and the delivery block side by side in two Auto
        // columns. Every LaunchLine path here carries a fallback, so the row degrades to empty
        // text and hidden parts whenever LaunchLine is null. The row itself shows only when
        // ShowLaunchLine is true.
        var launchLine = Named(new StackPanel
        {
            Spacing = 8,
            Margin = new Thickness(34, 6, 10, 10),
            Children =
            {
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                    ColumnSpacing = 8,
                    Children =
                    {
                        launchLineGlyph,
                        new StackPanel
                        {
                            [Grid.ColumnProperty] = 1,
                            Spacing = 2,
                            Children =
                            {
                                Bound(
                                    new TextBlock { Classes = { "first-launch-line-title" } },
                                    TextBlock.TextProperty,
                                    "LaunchLine.Title",
                                    string.Empty),
                                Bound(
                                    new TextBlock { Classes = { "first-launch-line-message" } },
                                    TextBlock.TextProperty,
                                    "LaunchLine.Message",
                                    string.Empty),
                            },
                        },
                    },
                },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,Auto"),
                    ColumnSpacing = 8,
                    Children = { lineActionButton, delivery },
                },
            },
        }, "ChecklistLaunchLine");
        Bound(launchLine, Visual.IsVisibleProperty, "ShowLaunchLine");

        // Recovery actions for a failed check: Try again gets the accent class, and Start over and
        // the open-project button get the outline class.
        var tryAgainButton = Named(new Button
        {
            Classes = { "accent", "checklist-action" },
            Content = "Try again",
        }, "ChecklistTryAgainButton");
        Bound(tryAgainButton, Button.CommandProperty, "TryAgainCommand");

        var startOverButton = Named(new Button
        {
            Classes = { "outline", "checklist-action" },
            Content = "Start over…",
        }, "ChecklistStartOverButton");
        Bound(startOverButton, Button.CommandProperty, "StartOverCommand");

        var openProjectButton = Named(new Button
        {
            Classes = { "outline", "checklist-action" },
        }, "ChecklistOpenProjectButton");
        // The open-project button takes its label from OpenProjectLabel and hides itself
        // independently of the other two buttons through ShowOpenProject.
        Bound(openProjectButton, ContentControl.ContentProperty, "OpenProjectLabel");
        Bound(openProjectButton, Button.CommandProperty, "OpenProjectCommand");
        Bound(openProjectButton, Visual.IsVisibleProperty, "ShowOpenProject");

        // The WrapPanel lets the three action buttons flow onto a second line when the panel is
        // narrow. The StartOverNote text below them always belongs to the block, and the block as
        // a whole is shown only when ShowCheckFailedActions is true.
        var checkFailedActions = Named(new StackPanel
        {
            Spacing = 6,
            Margin = new Thickness(34, 6, 10, 10),
            Children =
            {
                new WrapPanel
                {
                    ItemSpacing = 8,
                    LineSpacing = 6,
                    Children = { tryAgainButton, startOverButton, openProjectButton },
                },
                Bound(
                    Named(new TextBlock { Classes = { "checklist-item-meta" } }, "ChecklistStartOverNote"),
                    TextBlock.TextProperty,
                    "StartOverNote"),
            },
        }, "ChecklistCheckFailedActions");
        Bound(checkFailedActions, Visual.IsVisibleProperty, "ShowCheckFailedActions");

        // Expanded card for the current first-agent step. Its five children stack in this order,
        // and each has its own visibility binding, so the view model's flags alone decide what the
        // card contains. The card also joins the attention class and shows only while
        // FirstAgentItem.IsCurrent is true.
        var currentFirstAgent = new Border
        {
            Classes = { "checklist-current" },
            Child = new StackPanel
            {
                Children = { firstAgentButton, firstAgentProgress, launchAnswers, launchLine, checkFailedActions },
            },
        };
        Attention(currentFirstAgent, "FirstAgentItem.NeedsAttention");
        Bound(currentFirstAgent, Visual.IsVisibleProperty, "FirstAgentItem.IsCurrent");

        // Overlay of the two presentations of the first-agent step. The templated content control,
        // bound with the '!' negation path, shows when IsCurrent is false, and the current card
        // shows when it is true. Exactly one is therefore visible whenever IsCurrent resolves to a
        // boolean.
        var firstAgentItem = Named(new Panel
        {
            Children =
            {
                Bound(
                    Bound(new ContentControl(), ContentControl.ContentProperty, "FirstAgentItem"),
                    Visual.IsVisibleProperty,
                    "!FirstAgentItem.IsCurrent"),
                currentFirstAgent,
            },
        }, "ChecklistFirstAgentItem");

        // Required steps appear in a fixed order: agents, their status lines, project, then first
        // agent.
        var required = Named(new StackPanel
        {
            Spacing = 2,
            Children = { agentsItem, statusLines, projectItem, firstAgentItem },
        }, "ChecklistRequired");

        // Optional steps
        var setUpWorkflowButton = Named(new Button
        {
            Classes = { "checklist-step", "highlight" },
            Content = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                ColumnSpacing = 11,
                Children =
                {
                    new LucideIcon { [Grid.ColumnProperty] = 0, Classes = { "checklist-optional-icon" }, Kind = LucideIconKind.Workflow },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        Spacing = 2,
                        Children =
                        {
                            new TextBlock { Classes = { "checklist-item-title" }, Text = "Set up a workflow" },
                            new TextBlock { Classes = { "checklist-item-detail" }, Text = "Opens Automation to draft a workflow with you" },
                        },
                    },
                    new LucideIcon { [Grid.ColumnProperty] = 2, Classes = { "checklist-chevron" }, Kind = LucideIconKind.ChevronRight },
                },
            },
        }, "ChecklistSetUpWorkflowButton");
        // Like the connect-accounts and add-projects steps, this button has no visibility binding
        // of its own, only a command. It is the only optional step with the highlight class and a
        // chevron.
        Bound(setUpWorkflowButton, Button.CommandProperty, "SetUpWorkflowCommand");

        var reviewButton = Named(new Button
        {
            Classes = { "checklist-step" },
            Content = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 11,
                Children =
                {
                    new LucideIcon { [Grid.ColumnProperty] = 0, Classes = { "checklist-optional-icon" }, Kind = LucideIconKind.GitCompare },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        Spacing = 2,
                        Children =
                        {
                            new TextBlock { Classes = { "checklist-item-title" }, Text = "Review its changes" },
                            Bound(new TextBlock { Classes = { "checklist-item-detail" } }, TextBlock.TextProperty, "ReviewDetail"),
                        },
                    },
                },
            },
        }, "ChecklistReviewButton");
        // The review detail is the only bound text among the optional steps.
        Bound(reviewButton, Button.CommandProperty, "ReviewCommand");
        // Review is the only optional step with its own visibility flag, so it can be hidden while
        // the rest of the optional section stays visible.
        Bound(reviewButton, Visual.IsVisibleProperty, "ShowReview");

        var connectAccountsButton = Named(new Button
        {
            Classes = { "checklist-step" },
            Content = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 11,
                Children =
                {
                    new LucideIcon { [Grid.ColumnProperty] = 0, Classes = { "checklist-optional-icon" }, Kind = LucideIconKind.Link },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        Spacing = 2,
                        Children =
                        {
                            new TextBlock { Classes = { "checklist-item-title" }, Text = "Connect your accounts" },
                            new TextBlock { Classes = { "checklist-item-detail" }, Text = "See pull requests and assigned tasks in your Inbox" },
                        },
                    },
                },
            },
        }, "ChecklistConnectAccountsButton");
        Bound(connectAccountsButton, Button.CommandProperty, "ConnectAccountsCommand");

        var addProjectsButton = Named(new Button
        {
            Classes = { "checklist-step" },
            Content = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 11,
                Children =
                {
                    new LucideIcon { [Grid.ColumnProperty] = 0, Classes = { "checklist-optional-icon" }, Kind = LucideIconKind.FolderPlus },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        Spacing = 2,
                        Children =
                        {
                            new TextBlock { Classes = { "checklist-item-title" }, Text = "Add more projects" },
                            new TextBlock { Classes = { "checklist-item-detail" }, Text = "Find recent projects, choose a folder or clone" },
                        },
                    },
                },
            },
        }, "ChecklistAddProjectsButton");
        Bound(addProjectsButton, Button.CommandProperty, "AddProjectsCommand");

        var optional = Named(new StackPanel
        {
            Spacing = 2,
            Margin = new Thickness(0, 8, 0, 0),
            Children =
            {
                new TextBlock
                {
                    Classes = { "section-header", "muted" },
                    Text = "NEXT · OPTIONAL",
                    Margin = new Thickness(10, 0, 0, 4),
                },
                setUpWorkflowButton,
                reviewButton,
                connectAccountsButton,
                addProjectsButton,
            },
        }, "ChecklistOptional");
        // The whole optional section, including its fixed heading, is shown or hidden through
        // ShowOptional.
        Bound(optional, Visual.IsVisibleProperty, "ShowOptional");

        // Footer
        var dismissButton = Named(new Button
        {
            Classes = { "outline", "checklist-action" },
            Content = "Dismiss",
        }, "ChecklistDismissButton");
        // Dismissing runs DismissCommand; the hint beside the button is static text.
        Bound(dismissButton, Button.CommandProperty, "DismissCommand");

        var footer = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Margin = new Thickness(0, 8, 0, 0),
            Padding = new Thickness(10, 10, 0, 0),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                Children =
                {
                    dismissButton,
                    Named(new TextBlock
                    {
                        Classes = { "checklist-subheading" },
                        VerticalAlignment = VerticalAlignment.Center,
                        Text = "Bring it back from Help",
                    }, "ChecklistHelpHint"),
                },
            },
        };
        // The brush is bound through a resource observable rather than read once, so the top
        // divider follows later changes to DialogBorderBrush, such as a theme switch.
        footer.Bind(Border.BorderBrushProperty, footer.GetResourceObservable("DialogBorderBrush"));

        // Setting Content last places the four sections in the order header, required, optional,
        // footer.
        this.Content = new StackPanel
        {
            Spacing = 2,
            Children = { header, required, optional, footer },
        };

        // The scope is attached before Complete is called. Complete ends registration, so every
        // Named call above must already have run, and the scope rejects any control named after
        // this point.
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Creates a path binding against the DataContext, attaches it to the given property and
    /// returns the target so calls can nest, as in Bound(Bound(textBlock, Text, ...), IsVisible,
    /// ...). A null fallback means "no fallback", so null itself can never serve as a fallback
    /// value. When such a path cannot be resolved, the property gets the binding's default
    /// behaviour.
    /// </summary>
    static T Bound<T>(T target, AvaloniaProperty property, string path, object? fallback = null)
        where T : AvaloniaObject
    {
        var binding = new Binding(path);
        // The fallback is set only when provided. For example, Bound(delivery, IsVisible,
        // "LaunchLine.HasDelivery", false) hides the block when LaunchLine is null, while a call
        // without a fallback leaves that case to the binding's default.
        if (fallback is not null)
        {
            binding.FallbackValue = fallback;
        }

        target.Bind(property, binding);
        return target;
    }

    /// <summary>
    /// Adds or removes the "attention" style class on the target as the boolean at the path
    /// changes, so styles keyed on that class can react. It returns the target for nesting, like
    /// Bound. The fallback follows the same null-means-none rule, so Attention(launchLineGlyph,
    /// "LaunchLine.NeedsAttention", false) clears the class when LaunchLine is missing.
    /// </summary>
    static T Attention<T>(T target, string path, object? fallback = null)
        where T : StyledElement
    {
        var binding = new Binding(path);
        if (fallback is not null)
        {
            binding.FallbackValue = fallback;
        }

        target.BindClass("attention", binding, null);
        return target;
    }
}
