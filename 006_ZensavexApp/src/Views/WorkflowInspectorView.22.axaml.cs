/*
 * Builds the workflow inspector view: the constructor loads its XAML markup, and static helpers
 * create the problem banner and the template for node-link buttons in code. Every binding here
 * uses a string path, resolved against the DataContext each control inherits, so that context must
 * expose the named properties, such as IsWarning, ProblemMessage and OpenCommand. The look comes
 * from style classes, and the "warn" class follows IsWarning.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Zensavex.App.ViewModels;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

/// <summary>
/// Inspector panel for the workflow. Shows a problem banner (error or warning) and
/// links to related workflow nodes.
/// </summary>
public partial class WorkflowInspectorView : UserControl
{
    public WorkflowInspectorView()
    {
        // Loads the view's XAML markup into this control; without this call the view has no
        // content.
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Builds the problem banner: a filled background and edge that switch to the
    /// "warn" look for warnings, an error or warning icon, the message and an optional hint.
    /// </summary>
    private static Panel BuildProblemBanner()
    {
        // A Panel stacks its children in the same space, so the fill and edge sit behind the
        // content, which is added last and drawn on top.
        var banner = new Panel();
        banner.Bind(AutomationProperties.AutomationIdProperty, new Binding("ProblemAutomationId"));

        var fill = new Border();
        banner.Children.Add(fill);
        fill.Classes.Add("workflow-inspector-problem-fill");
        // BindClass adds the "warn" class while IsWarning is true and removes it when false, so
        // the styles can switch to the warning look.
        fill.BindClass("warn", new Binding("IsWarning"), null);

        var edge = new Border();
        banner.Children.Add(edge);
        edge.Classes.Add("workflow-inspector-problem-edge");
        edge.BindClass("warn", new Binding("IsWarning"), null);

        var content = new DockPanel();
        banner.Children.Add(content);
        content.Margin = new Thickness(9, 6, 9, 6);

        // Both icons dock left, and each shows only while its flag (IsError or IsWarning) is true.
        content.Children.Add(CreateProblemIcon(LucideIconKind.CircleAlert, "IsError", "ErrorBrush"));
        content.Children.Add(CreateProblemIcon(LucideIconKind.TriangleAlert, "IsWarning", "WarningTextBrush"));

        var texts = new StackPanel();
        content.Children.Add(texts);
        texts.Spacing = 2;

        var message = new TextBlock();
        texts.Children.Add(message);
        message.Classes.Add("workflow-inspector-problem-text");
        message.BindClass("warn", new Binding("IsWarning"), null);
        message.Bind(TextBlock.TextProperty, new Binding("ProblemMessage"));

        var hint = new TextBlock();
        texts.Children.Add(hint);
        hint.Classes.Add("workflow-inspector-problem-hint");
        hint.Bind(TextBlock.TextProperty, new Binding("ProblemHint"));
        // The hint stays hidden while HasProblemHint is false.
        hint.Bind(Visual.IsVisibleProperty, new Binding("HasProblemHint"));

        return banner;
    }

    private static LucideIcon CreateProblemIcon(LucideIconKind kind, string visibilityPath, string brushKey)
    {
        var icon = new LucideIcon();
        DockPanel.SetDock(icon, Dock.Left);
        icon.Kind = kind;
        icon.Size = 12;
        icon.Margin = new Thickness(0, 2, 8, 0);
        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        // Looks up brushKey as a resource from the icon's place in the tree, and updates the
        // foreground if that resource changes.
        icon.Bind(LucideIcon.ForegroundProperty, icon.GetResourceObservable(brushKey));
        return icon;
    }

    /// <summary>
    /// Template for a link to a related workflow node: a button that runs the link's command.
    /// </summary>
    private static IDataTemplate BuildNodeLinkTemplate()
    {
        // Builds a new button for each WorkflowInspectorNodeLinkViewModel item; the item becomes
        // the button's DataContext, so the paths below bind to it.
        return new FuncDataTemplate<WorkflowInspectorNodeLinkViewModel>((_, _) =>
        {
            var button = new Button();
            button.Classes.Add("workflow-inspector-link");
            button.Bind(Button.CommandProperty, new Binding("OpenCommand"));
            button.Bind(AutomationProperties.NameProperty, new Binding("AccessibleName"));
            button.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));

            var label = new TextBlock();
            button.Content = label;
            label.Bind(TextBlock.TextProperty, new Binding("Title"));
            // Wrapping lets a long title break onto more lines instead of widening the button.
            label.TextWrapping = TextWrapping.Wrap;

            return button;
        });
    }
}
