/*
 * Builds the workflow inspector's controls in code: two spacing panels, a tab button and the
 * inspector body. Each builder takes an IServiceProvider and returns a new control typed as
 * object, so it can serve as a template factory. Most properties are bound by path to whatever
 * DataContext the control receives. The body renders one templated entry per item of Sections and
 * passes the same service provider on to the per-section builder.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Zensavex.App.ViewModels;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

public partial class WorkflowInspectorView : Avalonia.Controls.UserControl
{
    private partial class InspectorViewBuilder
    {
        public static object BuildCompactStack(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            // Template priority lets a local value set later on this panel still override the
            // 6-pixel spacing.
            panel.SetValue(StackPanel.SpacingProperty, 6d, BindingPriority.Template);
            return panel;
        }

        public static object BuildHorizontalStack(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            // The same template priority applies here, so a local value can replace the horizontal
            // layout and 16-pixel spacing.
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            panel.SetValue(StackPanel.SpacingProperty, 16d, BindingPriority.Template);
            return panel;
        }

        public static object BuildTabButton(IServiceProvider serviceProvider)
        {
            var button = new Button();
            button.Classes.Add("workflow-inspector-tab");
            // The selected class is added while IsSelected is true and removed when it turns
            // false, so tab styles can key on it.
            button.BindClass("selected", new Binding("IsSelected"), null);
            button.Bind(Button.CommandProperty, new Binding("SelectCommand"));
            // The label text doubles as the accessible name, so screen readers announce the same
            // text the tab shows.
            button.Bind(AutomationProperties.NameProperty, new Binding("Label"));
            button.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));

            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5d
            };
            button.Content = content;

            var label = new TextBlock();
            content.Children.Add(label);
            label.Bind(TextBlock.TextProperty, new Binding("Label"));

            var errorDot = new Ellipse
            {
                Width = 5d,
                Height = 5d,
                VerticalAlignment = VerticalAlignment.Center
            };
            content.Children.Add(errorDot);
            // The 5-by-5 dot shows only while HasErrors is true. Its fill follows the ErrorBrush
            // resource, so a change to that resource repaints the dot without rebuilding the
            // button.
            errorDot.Bind(Visual.IsVisibleProperty, new Binding("HasErrors"));
            errorDot.Bind(Shape.FillProperty, errorDot.GetResourceObservable("ErrorBrush"));

            return button;
        }

        public static object BuildInspectorBody(IServiceProvider serviceProvider)
        {
            var body = new StackPanel();
            body.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));

            var note = new Border();
            body.Children.Add(note);
            note.Classes.Add("workflow-inspector-note");
            note.Margin = new Thickness(14d, 12d, 14d, 0d);
            // The note sits 14 pixels in from each side and 12 below the top, and appears only
            // while ShowEmptyNote is true.
            note.Bind(Visual.IsVisibleProperty, new Binding("ShowEmptyNote"));

            var noteLayout = new DockPanel();
            note.Child = noteLayout;

            var icon = new LucideIcon();
            noteLayout.Children.Add(icon);
            // Docked left, the icon takes only its own width, and the note text fills the rest of
            // the DockPanel.
            DockPanel.SetDock(icon, Dock.Left);
            icon.Kind = (LucideIconKind)841;
            icon.Size = 13d;
            icon.Margin = new Thickness(0d, 1d, 8d, 0d);
            icon.VerticalAlignment = VerticalAlignment.Top;
            icon.Bind(LucideIcon.ForegroundProperty, icon.GetResourceObservable("TextMutedBrush"));

            var noteText = new TextBlock();
            noteLayout.Children.Add(noteText);
            noteText.Classes.Add("workflow-inspector-note-text");
            noteText.Bind(TextBlock.TextProperty, new Binding("EmptyNoteText"));
            // This fixed automation id is separate from the bound id on the body, so the note text
            // can be located on its own.
            AutomationProperties.SetAutomationId(noteText, "WorkflowInspectorEmptyNote");

            var sections = new ItemsControl();
            body.Children.Add(sections);
            sections.Bind(ItemsControl.ItemsSourceProperty, new Binding("Sections"));
            // Each WorkflowInspectorSectionViewModel in Sections gets a fresh control from
            // Build_86, built with the same service provider.
            sections.ItemTemplate = new FuncDataTemplate<WorkflowInspectorSectionViewModel>(
                (_, _) => (Control)Build_86(serviceProvider));

            return body;
        }
    }
}
