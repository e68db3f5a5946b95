/*
 * Builds the inspector's panel and a per-problem template in code, with every binding resolving
 * against the DataContext the built controls inherit. Build_68 stacks a label, a templated
 * controls host, a diagnostics list and a help line; Build_69 supplies the template that produces
 * each problem's control through Build_70.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;

namespace Zensavex.App.Views
{
    public partial class WorkflowInspectorView : global::Avalonia.Controls.UserControl
    {
        private partial class XamlClosure_54
        {
            public static object Build_68(global::System.IServiceProvider serviceProvider)
            {
                var panel = new StackPanel
                {
                    Spacing = 6
                };

                var label = new TextBlock();
                label.Classes.Add("workflow-inspector-label");
                label.Bind(TextBlock.TextProperty, new Binding("Text"));
                // The label, diagnostics list and help line all follow the same IsVisible value,
                // while the controls host below has no such binding and stays shown.
                label.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));
                panel.Children.Add(label);

                var controls = new ContentControl();
                // A binding with an empty path hands the whole DataContext to the template as
                // content.
                controls.Bind(ContentControl.ContentProperty, new Binding());
                // The template comes from a resource observable, so it updates if
                // "WorkflowInspectorControls" is found or replaced later in the tree.
                controls.Bind((global::Avalonia.AvaloniaProperty)ContentControl.ContentTemplateProperty, controls.GetResourceObservable("WorkflowInspectorControls"));
                controls.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                panel.Children.Add(controls);

                var problems = new ItemsControl();
                problems.Bind(ItemsControl.ItemsSourceProperty, new Binding("Diagnostics"));
                problems.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));
                problems.Bind((global::Avalonia.AvaloniaProperty)ItemsControl.ItemTemplateProperty, problems.GetResourceObservable("WorkflowInspectorProblemLine"));
                panel.Children.Add(problems);

                var help = new TextBlock();
                help.Classes.Add("workflow-inspector-help");
                help.Bind(TextBlock.TextProperty, new Binding("SummaryText"));
                help.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));
                panel.Children.Add(help);

                return panel;
            }

            public static object Build_69(global::System.IServiceProvider serviceProvider)
            {
                // The template ignores its item and scope arguments, so Build_70 receives only the
                // captured service provider.
                return new FuncDataTemplate<global::Zensavex.App.ViewModels.WorkflowInspectorProblemViewModel>(
                    (problem, scope) => (Control)Build_70(serviceProvider));
            }
        }
    }
}
