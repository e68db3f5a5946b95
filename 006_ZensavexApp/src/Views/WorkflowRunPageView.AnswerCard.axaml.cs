/*
 * Builds the waiting-for-answer card entirely in code and returns it for the page to host. Every
 * element binds by property name to whatever data context the card inherits, so the question,
 * options, reply and error lines all follow that one context. The card's tint comes from the
 * "Tone" converter applied to a fixed amber tone, and text colours come from theme resources that
 * update when the theme changes. The card carries its own name scope so its named parts can be
 * found by name.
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

/// <summary>
/// The card shown while a workflow run waits for an answer: the question, a
/// recommended answer, the suggested options, a reply box with a Send button,
/// and an error line and a status line.
/// </summary>
public partial class WorkflowRunPageView : UserControl
{
    private Control BuildAnswerCard()
    {
        var card = new Border
        {
            Name = "WorkflowRunAnswerCard",
            Margin = new Thickness(12, 8, 12, 4),
            Padding = new Thickness(12, 10, 12, 10),
            BorderThickness = new Thickness(1, 1, 1, 1),
        };
        // Setting Name on a control built in code does not add it to a name scope, so the card
        // gets its own scope and each named part is registered by hand.
        var scope = new NameScope();
        NameScope.SetNameScope(card, scope);
        scope.Register("WorkflowRunAnswerCard", card);

        // If the resource is missing or is not a CornerRadius, the card keeps its default corners.
        if (this.TryFindResource("RadiusCard", out var radius) && radius is CornerRadius cornerRadius)
            card.CornerRadius = cornerRadius;

        // If the resource is missing or is not an IValueConverter, tone is null and the tone
        // bindings run without a converter.
        var tone = this.FindResource("Tone") as IValueConverter;
        // Each binding's source is the fixed NavTone.Amber value, not the data context. The
        // parameter picks the brush, e.g. "tint-bg" for the background and "tint-text" for the
        // header.
        Binding ToneBinding(string parameter) => new()
        {
            Source = NavTone.Amber,
            Converter = tone,
            ConverterParameter = parameter,
        };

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
        // The header reads the fixed prefix, a space, then the stage name from StageName.
        header.Inlines!.Add(new Run("Waiting for your answer · "));
        header.Inlines.Add(" ");
        var stepRun = new Run();
        stepRun.Bind(Run.TextProperty, new Binding("StageName"));
        header.Inlines.Add(stepRun);
        stack.Children.Add(header);

        var question = new SelectableTextBlock { Name = "WorkflowRunQuestionText" };
        scope.Register("WorkflowRunQuestionText", question);
        question.Bind(TextBlock.TextProperty, new Binding("Text"));
        question.TextWrapping = TextWrapping.Wrap;
        question.FontSize = 12.5;
        // Caps the question's height at 160 units so a long question cannot push the controls
        // below it off the card.
        question.MaxHeight = 160;
        // A resource observable rather than a one-time lookup, so the brush changes with the
        // theme.
        question.Bind(TextBlock.ForegroundProperty, question.GetResourceObservable("TextPrimaryBrush"));
        stack.Children.Add(question);

        var recommended = new TextBlock();
        recommended.Bind(IsVisibleProperty, new Binding("HasRecommendation"));
        recommended.TextWrapping = TextWrapping.Wrap;
        recommended.FontSize = 12;
        recommended.Bind(TextBlock.ForegroundProperty, recommended.GetResourceObservable("TextMutedBrush"));
        recommended.Inlines!.Add(new Run("Recommended: ") { FontWeight = FontWeight.SemiBold });
        recommended.Inlines.Add(" ");
        var recommendationRun = new Run();
        recommendationRun.Bind(Run.TextProperty, new Binding("Recommendation"));
        recommended.Inlines.Add(recommendationRun);
        stack.Children.Add(recommended);

        var options = new ItemsControl();
        options.Bind(ItemsControl.ItemsSourceProperty, new Binding("Options"));
        options.Bind(IsVisibleProperty, new Binding("HasOptions"));
        // Items are laid out by the panel from BuildOptionsPanel, and each
        // WorkflowRunOptionViewModel becomes a button from BuildOptionButton.
        options.ItemsPanel = new FuncTemplate<Panel?>(BuildOptionsPanel);
        options.ItemTemplate = new FuncDataTemplate<WorkflowRunOptionViewModel>((option, _) => BuildOptionButton(option));
        stack.Children.Add(options);

        var replyRow = new DockPanel();
        // Hides the reply box and Send button together when AllowFreeText is false.
        replyRow.Bind(IsVisibleProperty, new Binding("AllowFreeText"));

        var send = new Button { Name = "WorkflowRunSendButton" };
        // Send docks right and is added before the reply box, so the reply box, as the last child,
        // fills the remaining width.
        DockPanel.SetDock(send, Dock.Right);
        scope.Register("WorkflowRunSendButton", send);
        send.Classes.Add("accent");
        send.Margin = new Thickness(8, 0, 0, 0);
        send.Padding = new Thickness(11, 0, 11, 0);
        send.Height = 28;
        send.FontSize = 12;
        send.Content = "Send";
        // Automation IDs let UI automation find the button and the reply box without depending on
        // layout.
        AutomationProperties.SetAutomationId(send, "WorkflowRunSendButton");
        send.Bind(Button.CommandProperty, new Binding("SendCommand"));
        replyRow.Children.Add(send);

        var reply = new TextBox { Name = "WorkflowRunReply" };
        scope.Register("WorkflowRunReply", reply);
        reply.Bind(TextBox.TextProperty, new Binding("ReplyText"));
        reply.FontSize = 12;
        reply.PlaceholderText = "Type an answer";
        AutomationProperties.SetAutomationId(reply, "WorkflowRunReply");
        // A KeyBinding does not inherit a data context, so the command is reached through the text
        // box's DataContext. Enter in the reply box then runs the same SendCommand as the button.
        var enter = new KeyBinding { Gesture = KeyGesture.Parse("Enter") };
        enter.Bind(KeyBinding.CommandProperty, new Binding("DataContext.SendCommand") { Source = reply });
        reply.KeyBindings.Add(enter);
        replyRow.Children.Add(reply);
        stack.Children.Add(replyRow);

        var error = new TextBlock();
        error.Bind(TextBlock.TextProperty, new Binding("Error"));
        // The error line is shown only while HasError is true, even when Error holds text.
        error.Bind(IsVisibleProperty, new Binding("HasError"));
        error.FontSize = 11.5;
        error.TextWrapping = TextWrapping.Wrap;
        error.Bind(TextBlock.ForegroundProperty, error.GetResourceObservable("DangerTextBrush"));
        stack.Children.Add(error);

        var status = new TextBlock();
        status.Bind(TextBlock.TextProperty, new Binding("OthersText"));
        status.Bind(IsVisibleProperty, new Binding("HasOthers"));
        status.FontSize = 11;
        status.Bind(TextBlock.ForegroundProperty, status.GetResourceObservable("TextMutedBrush"));
        stack.Children.Add(status);

        return card;
    }
}
