/*
 * Builds the controls for a workflow setup view in code. Each method returns a new control tree
 * whose bindings resolve against the DataContext of the item it displays. The root panel holds a
 * user text bubble, an assistant markdown bubble and a note row, and the item's IsUser,
 * IsAssistant and IsNote flags decide which are visible; all three read the same Text. Chip
 * buttons send clicks to a command on the enclosing WorkflowSetupView's DataContext and pass their
 * own item. Of the methods, only the root panel uses its IServiceProvider.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Zensavex.App.Converters;
using LiveMarkdown.Avalonia;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

public partial class WorkflowSetupView : UserControl
{
    private partial class ContentBuilder
    {
        private const LucideIconKind NoteIconKind = (LucideIconKind)841;

        public static object BuildSetupRootPanel(IServiceProvider serviceProvider)
        {
            // A Panel stacks its children in the same space, so the visibility bindings alone
            // decide what shows; if more than one flag is true, those children overlap.
            var root = new Panel();

            var userBubble = new Border();
            root.Children.Add(userBubble);
            userBubble.Classes.Add("setup-bubble");
            userBubble.Classes.Add("user");
            userBubble.Bind(Visual.IsVisibleProperty, new Binding("IsUser"));
            var userText = new SelectableTextBlock();
            userBubble.Child = userText;
            userText.Classes.Add("setup-body");
            userText.Bind(TextBlock.TextProperty, new Binding("Text"));

            var assistantBubble = new Border();
            root.Children.Add(assistantBubble);
            assistantBubble.Classes.Add("setup-bubble");
            assistantBubble.Classes.Add("assistant");
            assistantBubble.Bind(Visual.IsVisibleProperty, new Binding("IsAssistant"));
            var markdown = new MarkdownRenderer();
            assistantBubble.Child = markdown;
            // Text goes through MarkdownBuilderConverter, obtained from the supplied service
            // provider, so the renderer receives the converter's output rather than the raw
            // string.
            markdown.Bind(MarkdownRenderer.MarkdownBuilderProperty, new Binding("Text")
            {
                Converter = (IValueConverter)MarkdownBuilderConverter.Instance.ProvideValue(serviceProvider)
            });

            var noteRow = new DockPanel();
            root.Children.Add(noteRow);
            noteRow.Bind(Visual.IsVisibleProperty, new Binding("IsNote"));
            noteRow.Margin = new Thickness(2, 0, 0, 0);
            noteRow.MaxWidth = 640;
            noteRow.HorizontalAlignment = HorizontalAlignment.Left;

            var noteIcon = new LucideIcon();
            noteRow.Children.Add(noteIcon);
            DockPanel.SetDock(noteIcon, Dock.Left);
            noteIcon.Kind = NoteIconKind;
            noteIcon.Size = 12;
            noteIcon.Margin = new Thickness(0, 2, 7, 0);
            noteIcon.VerticalAlignment = VerticalAlignment.Top;
            // Binding to the resource observable keeps the icon's colour in step with
            // TextFaintBrush if that resource changes later.
            noteIcon.Bind(LucideIcon.ForegroundProperty, noteIcon.GetResourceObservable("TextFaintBrush"));

            var noteText = new SelectableTextBlock();
            noteRow.Children.Add(noteText);
            noteText.Classes.Add("setup-muted");
            noteText.Bind(TextBlock.TextProperty, new Binding("Text"));

            return root;
        }

        public static object BuildChipWrapPanel(IServiceProvider serviceProvider)
        {
            var panel = new WrapPanel();
            // Template priority lets a style or local value override this 6-pixel spacing.
            panel.SetValue(WrapPanel.ItemSpacingProperty, 6d, BindingPriority.Template);
            panel.SetValue(WrapPanel.LineSpacingProperty, 6d, BindingPriority.Template);
            return panel;
        }

        public static object BuildChipButton(IServiceProvider serviceProvider)
        {
            var button = new Button();
            button.Classes.Add("setup-chip");
            // Adds or removes the "selected" style class as the item's IsSelected changes.
            button.BindClass("selected", new Binding("IsSelected"), null!);
            button.Bind(ContentControl.ContentProperty, new Binding("Label"));
            button.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));
            // The button's own DataContext is the chip item, so the command is read from the
            // DataContext of the nearest WorkflowSetupView ancestor instead.
            button.Bind(Button.CommandProperty, new Binding("DataContext.SelectChipCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(WorkflowSetupView)
                }
            });
            // An empty binding passes the whole chip item as the parameter, which tells the
            // command which chip was clicked.
            button.Bind(Button.CommandParameterProperty, new Binding());
            return button;
        }

        public static object BuildBulletRowPanel(IServiceProvider serviceProvider)
        {
            var row = new DockPanel();
            row.Margin = new Thickness(0, 0, 0, 3);

            var bullet = new TextBlock();
            row.Children.Add(bullet);
            DockPanel.SetDock(bullet, Dock.Left);
            bullet.Text = "•";
            bullet.Margin = new Thickness(2, 0, 7, 0);
            bullet.FontSize = 12;
            // Follows the same resource as the note icon, so bullets and note icons share one
            // colour.
            bullet.Bind(TextBlock.ForegroundProperty, bullet.GetResourceObservable("TextFaintBrush"));

            var text = new SelectableTextBlock();
            row.Children.Add(text);
            text.Classes.Add("setup-muted");
            // The row's DataContext is shown as its text, so each bullet item is the line itself.
            text.Bind(TextBlock.TextProperty, new Binding());

            return row;
        }

        public static object BuildSecondaryWrapPanel(IServiceProvider serviceProvider)
        {
            var panel = new WrapPanel();
            // Uses the same 6-pixel gaps as the chip panel, again at Template priority so styles
            // can override them.
            panel.SetValue(WrapPanel.ItemSpacingProperty, 6d, BindingPriority.Template);
            panel.SetValue(WrapPanel.LineSpacingProperty, 6d, BindingPriority.Template);
            return panel;
        }
    }
}
