/*
 * Builds in code the card shown while a workflow run waits for the user's answer. Each part binds
 * to a property of the card's data context: the question, the recommendation, the option list, the
 * reply text and the send command. Each optional section shows or hides through its own boolean
 * property. Key controls go into a name scope the caller supplies. Colours come either from a tone
 * converter applied to a fixed amber tone or from theme brush resources that keep following
 * resource changes.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Media;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

public partial class WorkflowRunPageView : UserControl
{
    /// <summary>
    /// Builds the card that asks the user for an answer while a workflow run waits on one:
    /// the question, an optional recommendation, option chips, a reply box with a send button,
    /// and error and hint lines.
    /// </summary>
    private Control BuildAnswerCard(INameScope nameScope)
    {
        var card = new Border
        {
            Name = "WorkflowRunAnswerCard",
            Margin = new Thickness(12, 8, 12, 4),
            Padding = new Thickness(12, 10, 12, 10),
            BorderThickness = new Thickness(1),
        };
        // Setting Name in code does not add the control to a name scope, so it is registered here.
        // Calling this twice with the same scope would reuse these names.
        nameScope.Register("WorkflowRunAnswerCard", card);
        // If the resource is missing or is not a CornerRadius, the border keeps its default
        // corners.
        if (this.FindResource("RadiusCard") is CornerRadius radius)
        {
            card.CornerRadius = radius;
        }
        // Background and border both use the amber tone, read through ToneBinding with different
        // tint keys.
        card.Bind(Border.BackgroundProperty, ToneBinding("tint-bg"));
        card.Bind(Border.BorderBrushProperty, ToneBinding("tint-border"));

        var stack = new StackPanel { Spacing = 7 };
        card.Child = stack;

        var header = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.Bold,
        };
        header.Bind(TextBlock.ForegroundProperty, ToneBinding("tint-text"));
        // The header is a fixed label, then a plain string run, then a run bound to the question
        // title.
        header.Inlines!.Add(new Run { Text = "Waiting for your answer · " });
        header.Inlines.Add(" ");
        var titleRun = new Run();
        titleRun.Bind(Run.TextProperty, new Binding("PendingQuestionTitle"));
        header.Inlines.Add(titleRun);
        stack.Children.Add(header);

        // Selectable so the user can copy the question. MaxHeight 160 stops a long question from
        // pushing the reply row off the card.
        var question = new SelectableTextBlock
        {
            Name = "WorkflowRunQuestionText",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12.5,
            MaxHeight = 160,
        };
        nameScope.Register("WorkflowRunQuestionText", question);
        question.Bind(TextBlock.TextProperty, new Binding("PendingQuestionText"));
        BindBrush(question, TextBlock.ForegroundProperty, "TextPrimaryBrush");
        stack.Children.Add(question);

        var recommended = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
        };
        recommended.Bind(Visual.IsVisibleProperty, new Binding("HasRecommendedAnswer"));
        BindBrush(recommended, TextBlock.ForegroundProperty, "TextMutedBrush");
        recommended.Inlines!.Add(new Run { Text = "Recommended: ", FontWeight = FontWeight.SemiBold });
        recommended.Inlines.Add(" ");
        var recommendedRun = new Run();
        recommendedRun.Bind(Run.TextProperty, new Binding("RecommendedAnswer"));
        recommended.Inlines.Add(recommendedRun);
        stack.Children.Add(recommended);

        // The chip template ignores its arguments. Each chip gets the option view model as its
        // DataContext from the ItemsControl, and reads its values through bindings.
        var options = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(CreateAnswerOptionsPanel),
            ItemTemplate = new FuncDataTemplate<WorkflowRunOptionViewModel>((_, _) => CreateAnswerOptionChip()),
        };
        options.Bind(ItemsControl.ItemsSourceProperty, new Binding("AnswerOptions"));
        options.Bind(Visual.IsVisibleProperty, new Binding("HasAnswerOptions"));
        stack.Children.Add(options);

        // A DockPanel's last child fills the leftover space. So the send button is docked right
        // and added first, and the reply box added after it takes the remaining width.
        var replyRow = new DockPanel();
        replyRow.Bind(Visual.IsVisibleProperty, new Binding("AllowsFreeTextAnswer"));

        var sendButton = new Button
        {
            Name = "WorkflowRunSendButton",
            Margin = new Thickness(8, 0, 0, 0),
            Padding = new Thickness(11, 0, 11, 0),
            Height = 28,
            FontSize = 12,
            Content = "Send",
        };
        DockPanel.SetDock(sendButton, Dock.Right);
        nameScope.Register("WorkflowRunSendButton", sendButton);
        sendButton.Classes.Add("accent");
        AutomationProperties.SetAutomationId(sendButton, "WorkflowRunSendButton");
        sendButton.Bind(Button.CommandProperty, new Binding("SendAnswerCommand"));
        replyRow.Children.Add(sendButton);

        var replyBox = new TextBox
        {
            Name = "WorkflowRunReply",
            FontSize = 12,
            PlaceholderText = "Type an answer",
        };
        nameScope.Register("WorkflowRunReply", replyBox);
        // TextBox.Text binds two-way by default, so typing updates AnswerText, which the send
        // command can then read.
        replyBox.Bind(TextBox.TextProperty, new Binding("AnswerText"));
        AutomationProperties.SetAutomationId(replyBox, "WorkflowRunReply");
        var enterBinding = new KeyBinding { Gesture = KeyGesture.Parse("Enter") };
        // KeyBinding is not a control and has no DataContext of its own. The command is therefore
        // read from the reply box's DataContext, so Enter runs the same command as the Send
        // button.
        enterBinding.Bind(KeyBinding.CommandProperty, new Binding("DataContext.SendAnswerCommand") { Source = replyBox });
        replyBox.KeyBindings.Add(enterBinding);
        replyRow.Children.Add(replyBox);

        stack.Children.Add(replyRow);

        var error = new TextBlock
        {
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
        };
        error.Bind(TextBlock.TextProperty, new Binding("AnswerError"));
        error.Bind(Visual.IsVisibleProperty, new Binding("HasAnswerError"));
        BindBrush(error, TextBlock.ForegroundProperty, "DangerTextBrush");
        stack.Children.Add(error);

        var hint = new TextBlock { FontSize = 11 };
        hint.Bind(TextBlock.TextProperty, new Binding("AnswerHint"));
        hint.Bind(Visual.IsVisibleProperty, new Binding("HasAnswerHint"));
        BindBrush(hint, TextBlock.ForegroundProperty, "TextMutedBrush");
        stack.Children.Add(hint);

        return card;
    }

    /// <summary>
    /// The tone is always amber, and the parameter picks which tint brush the converter returns.
    /// The converter is looked up once, when the binding is made.
    /// </summary>
    private Binding ToneBinding(string parameter) => new()
    {
        Source = NavTone.Amber,
        Converter = this.FindResource("Tone") as IValueConverter,
        ConverterParameter = parameter,
    };

    private static void BindBrush(Control target, AvaloniaProperty property, string resourceKey)
    {
        // A resource observable keeps the property updated when the resource changes, for example
        // on a theme switch, where a one-time lookup would not.
        target.Bind(property, target.GetResourceObservable(resourceKey));
    }
}
