/*
 * Builds one entry of a setup conversation in code: a panel holding a user bubble, an assistant
 * reply (header, markdown body and a question line) and a note (icon, caption and a summary link).
 * Every part gets its content and visibility from bindings against the entry's DataContext, so the
 * IsUser, IsAssistant and IsNote values decide which layout shows. Resources and the link's
 * command are resolved through the enclosing view.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Zensavex.App.Converters;
using LiveMarkdown.Avalonia;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

public partial class WorkflowSetupView : UserControl
{
    public WorkflowSetupView()
    {
        InitializeComponent();
    }

    private Control BuildSetupEntry()
    {
        // A Panel overlays its children, so the three layouts rely on their visibility bindings to
        // show only the wanted one.
        var root = new Panel();
        root.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));

        var userBubble = new Border();
        root.Children.Add(userBubble);
        userBubble.Classes.Add("setup-user");
        userBubble.Bind(Visual.IsVisibleProperty, new Binding("IsUser"));
        var userText = new SelectableTextBlock();
        userBubble.Child = userText;
        userText.Bind(TextBlock.TextProperty, new Binding("Text"));

        var reply = new StackPanel();
        root.Children.Add(reply);
        reply.Bind(Visual.IsVisibleProperty, new Binding("IsAssistant"));
        reply.Spacing = 6;
        reply.MaxWidth = 600;
        reply.HorizontalAlignment = HorizontalAlignment.Left;

        var header = new StackPanel();
        reply.Children.Add(header);
        header.Orientation = Orientation.Horizontal;
        header.Spacing = 7;
        header.Bind(Visual.IsVisibleProperty, new Binding("ShowHeader"));

        var mark = new Avalonia.Controls.Shapes.Path();
        header.Children.Add(mark);
        mark.Width = 13;
        mark.Height = 13;
        mark.Stretch = Stretch.Uniform;
        mark.VerticalAlignment = VerticalAlignment.Center;
        // Geometry and fill both come from the same Agent value through two converters looked up
        // by resource key from this view. If a key is missing or isn't an IValueConverter, the
        // `as` cast gives null and the binding passes Agent through unconverted.
        mark.Bind(Avalonia.Controls.Shapes.Path.DataProperty, new Binding("Agent")
        {
            Converter = this.FindResource("Brand") as IValueConverter
        });
        mark.Bind(Avalonia.Controls.Shapes.Shape.FillProperty, new Binding("Agent")
        {
            Converter = this.FindResource("BrushKey") as IValueConverter
        });

        var who = new TextBlock();
        header.Children.Add(who);
        who.Classes.Add("setup-who");
        who.Bind(TextBlock.TextProperty, new Binding("Speaker"));

        var markdown = new MarkdownRenderer();
        reply.Children.Add(markdown);
        markdown.Bind(Visual.IsVisibleProperty, new Binding("HasReply"));
        // The Reply value is turned into the builder object the renderer consumes, via the shared
        // converter instance.
        markdown.Bind(MarkdownRenderer.MarkdownBuilderProperty, new Binding("Reply")
        {
            Converter = MarkdownBuilderConverter.Instance
        });

        var asked = new SelectableTextBlock();
        reply.Children.Add(asked);
        asked.Classes.Add("setup-asked");
        asked.Bind(TextBlock.TextProperty, new Binding("Asked"));
        asked.Bind(Visual.IsVisibleProperty, new Binding("HasAsked"));

        var note = new DockPanel();
        root.Children.Add(note);
        note.Bind(Visual.IsVisibleProperty, new Binding("IsNote"));
        note.MaxWidth = 600;
        note.HorizontalAlignment = HorizontalAlignment.Left;

        var icon = new LucideIcon();
        note.Children.Add(icon);
        // The icon docks left and noteBody, added last, fills the rest, because DockPanel's last
        // child takes the leftover space by default.
        DockPanel.SetDock(icon, Dock.Left);
        icon.Bind(LucideIcon.KindProperty, new Binding("Icon"));
        icon.Size = 13;
        icon.Margin = new Thickness(0, 2, 8, 0);
        icon.VerticalAlignment = VerticalAlignment.Top;
        // A resource observable keeps the foreground following TextMutedBrush if the resource
        // changes later, unlike a one-time lookup.
        icon.Bind(LucideIcon.ForegroundProperty, icon.GetResourceObservable("TextMutedBrush"));

        var noteBody = new StackPanel();
        note.Children.Add(noteBody);
        noteBody.Spacing = 3;

        var caption = new SelectableTextBlock();
        noteBody.Children.Add(caption);
        caption.Classes.Add("setup-cap");
        caption.Bind(TextBlock.TextProperty, new Binding("Caption"));

        var digestLink = new Button();
        noteBody.Children.Add(digestLink);
        digestLink.Classes.Add("link");
        digestLink.FontSize = 11.5;
        digestLink.Content = "View sent history summary";
        digestLink.Bind(Visual.IsVisibleProperty, new Binding("HasDigest"));
        AutomationProperties.SetAutomationId(digestLink, "SetupViewDigestLink");
        // The button's own DataContext is the entry, so the command is reached by climbing to the
        // enclosing WorkflowSetupView and reading ViewDigestCommand from that view's DataContext.
        digestLink.Bind(Button.CommandProperty, new Binding("DataContext.ViewDigestCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(WorkflowSetupView)
            }
        });

        return root;
    }
}
