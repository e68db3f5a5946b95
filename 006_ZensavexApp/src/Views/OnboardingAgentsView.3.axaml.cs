/*
 * Builds in code the Avalonia templates that the onboarding agents view uses for its item lists:
 * horizontal stacks for segment and action items, a plain Panel for agents, radio-button segments
 * and a bordered row for each agent. The agent row passes its whole item to two resource
 * templates, AgentMark and InstallHelp, and uses NeedsInstall to choose between showing install
 * help and a "Make default" button. The row template is an instance method because it resolves
 * those resources through this view when each row is built. If a resource is not found, the `as`
 * cast leaves that ContentTemplate null.
 */
namespace Zensavex.App.Views;

using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;

public partial class OnboardingAgentsView : UserControl
{
    /// <summary>
    /// Segments sit side by side with 2 units between them.
    /// </summary>
    private static ITemplate<Panel?> CreateSegmentPanelTemplate() =>
        new FuncTemplate<Panel?>(() => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
        });

    private static IDataTemplate CreateSegmentTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var segment = new RadioButton();
            // "segment" and "muted" are style-class hooks that the view's styles can target.
            segment.Classes.Add("segment");
            segment.Classes.Add("muted");
            segment.Bind(ContentControl.ContentProperty, new Binding("Label"));
            // Selection state comes from each item's IsSelected value.
            segment.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
            return segment;
        });

    /// <summary>
    /// A plain Panel places every child in the same area instead of one after another.
    /// </summary>
    private static ITemplate<Panel?> CreateAgentListPanelTemplate() =>
        new FuncTemplate<Panel?>(() => new Panel());

    private IDataTemplate CreateAgentRowTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var mark = new ContentControl
            {
                VerticalAlignment = VerticalAlignment.Top,
                ContentTemplate = this.FindResource("AgentMark") as IDataTemplate,
            };
            // An empty Binding passes the whole agent item, not a single property, to the
            // AgentMark template.
            mark.Bind(ContentControl.ContentProperty, new Binding());

            var title = new TextBlock();
            title.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            title.Classes.Add("onboarding-row-title");

            var note = new TextBlock();
            note.Bind(TextBlock.TextProperty, new Binding("Note"));
            note.Classes.Add("onboarding-agents-note");

            var installHelp = new ContentControl
            {
                ContentTemplate = this.FindResource("InstallHelp") as IDataTemplate,
            };
            installHelp.Bind(ContentControl.ContentProperty, new Binding());
            // This binding and the negated one on the button use the same NeedsInstall value, so
            // only one of the two shows for a given value.
            installHelp.Bind(IsVisibleProperty, new Binding("NeedsInstall"));

            var makeDefault = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Content = "Make default",
            };
            makeDefault.Classes.Add("outline");
            makeDefault.Classes.Add("row-button");
            makeDefault.Bind(IsVisibleProperty, new Binding("!NeedsInstall"));
            // The row's DataContext is the agent item, so the command is looked up on the
            // enclosing view's DataContext instead. The item itself is sent as the
            // CommandParameter.
            makeDefault.Bind(Button.CommandProperty, new Binding("DataContext.MakeDefaultCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(OnboardingAgentsView),
                },
            });
            makeDefault.Bind(Button.CommandParameterProperty, new Binding());
            makeDefault.Bind(AutomationProperties.NameProperty, new Binding("MakeDefaultAutomationName"));

            var details = new StackPanel { Spacing = 6 };
            // Column 1 is the star column, so the details take the remaining width while the mark
            // stays in the Auto column 0.
            Grid.SetColumn(details, 1);
            details.Children.Add(title);
            details.Children.Add(note);
            details.Children.Add(installHelp);
            details.Children.Add(makeDefault);

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 12,
            };
            grid.Children.Add(mark);
            grid.Children.Add(details);

            var panel = new Border
            {
                Padding = new Avalonia.Thickness(16, 14, 16, 14),
                Child = grid,
            };
            panel.Classes.Add("onboarding-panel");
            return panel;
        });

    /// <summary>
    /// Action items sit side by side with 5 units between them.
    /// </summary>
    private static ITemplate<Panel?> CreateActionPanelTemplate() =>
        new FuncTemplate<Panel?>(() => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
        });
}
