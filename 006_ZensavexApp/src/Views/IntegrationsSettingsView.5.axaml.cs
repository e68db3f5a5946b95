/*
 * Builds in code the control tree for one problem row: a dock panel with an icon slot on the left
 * and a text block holding the bound message followed by an inline link button. The row's own
 * bindings read the row's data context (IsWarning, IsError, Message, ActionLabel, HasAction). The
 * button's command comes instead from the enclosing IntegrationsSettingsView's data context, and
 * the row item is passed as the command parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Media;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

public partial class IntegrationsSettingsView : UserControl
{
    private static class ProblemLineTemplate
    {
        public static Control Build()
        {
            var line = new DockPanel { Margin = new Thickness(0, 1, 0, 0) };
            line.Classes.Add("problem-line");
            // Tying the "warning" class to IsWarning lets styles tell warning rows apart from
            // other rows.
            line.BindClass("warning", new Binding("IsWarning"), null);

            // Both icons sit stacked in this one cell, and each icon's visibility follows its own
            // flag.
            var icon = new Panel();
            line.Children.Add(icon);
            DockPanel.SetDock(icon, Dock.Left);

            var warningIcon = new LucideIcon { Kind = LucideIconKind.TriangleAlert };
            warningIcon.Bind(Visual.IsVisibleProperty, new Binding("IsWarning"));
            icon.Children.Add(warningIcon);

            var errorIcon = new LucideIcon { Kind = LucideIconKind.CircleX };
            errorIcon.Bind(Visual.IsVisibleProperty, new Binding("IsError"));
            icon.Children.Add(errorIcon);

            var text = new TextBlock();
            line.Children.Add(text);
            var inlines = text.Inlines!;

            var message = new Run();
            message.Bind(Run.TextProperty, new Binding("Message"));
            inlines.Add(message);

            // The literal space keeps the message text from running into the button label.
            inlines.Add(new Run { Text = " " });

            var action = new Button();
            action.Classes.Add("link");
            action.Classes.Add("strong");
            action.Bind(ContentControl.ContentProperty, new Binding("ActionLabel"));
            action.Bind(Visual.IsVisibleProperty, new Binding("HasAction"));
            // The row's data context is the problem item, so the command is looked up on the
            // view's data context through FindAncestor. It resolves only once the row sits inside
            // an IntegrationsSettingsView.
            action.Bind(Button.CommandProperty, new Binding("DataContext.RunProblemActionCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(IntegrationsSettingsView)
                }
            });
            // A path-less binding passes the row's own data context as the parameter.
            action.Bind(Button.CommandParameterProperty, new Binding());

            // InlineUIContainer lets the button flow with the text, aligned to its bottom.
            inlines.Add(new InlineUIContainer
            {
                BaselineAlignment = BaselineAlignment.TextBottom,
                Child = action
            });

            return line;
        }
    }
}
