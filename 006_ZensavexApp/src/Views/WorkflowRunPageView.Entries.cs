/*
 * Builds, in code, the template for one recorded stage entry and the option chips of the answer
 * card. Each entry binds its icon, text, result and actions to its own view model, including the
 * commands. Option chips are plain outline buttons, also fully bound to their DataContext, and sit
 * in a wrapping panel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Lucide.Avalonia;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

/// <summary>
/// The pieces the stage rows and the answer card call but none defines: one recorded entry of a
/// stage (<see cref="WorkflowRunEntryViewModel"/>) and the answer card's option chips
/// (<see cref="WorkflowRunOptionViewModel"/>).
/// </summary>
public partial class WorkflowRunPageView
{
    /// <summary>One entry beside the stage's rail: its kind icon, its text, a result line, and
    /// the open-agent / open-link actions when it has them.</summary>
    private Control BuildStageEntry()
    {
        // The tone converter is looked up with `as`, so a missing resource leaves the StatusTone
        // binding without a converter.
        var tone = this.FindResource("Tone") as IValueConverter;
        // DockPanel fills the remaining space with its last child. The icon docks left, the
        // actions dock right, and the text, added last, takes the width between them.
        var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };

        var icon = new LucideIcon { Size = 12, Margin = new Thickness(0, 2, 7, 0), VerticalAlignment = VerticalAlignment.Top };
        icon.Bind(LucideIcon.KindProperty, new Binding("KindIcon"));
        // No ConverterParameter is given, so the converter's default brush is used for the status
        // tone.
        icon.Bind(LucideIcon.ForegroundProperty, new Binding("StatusTone") { Converter = tone });
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Top };
        DockPanel.SetDock(actions, Dock.Right);
        var agent = new Button { FontSize = 11 };
        agent.Classes.Add("link");
        agent.Bind(ContentControl.ContentProperty, new Binding("AgentLabel"));
        agent.Bind(IsVisibleProperty, new Binding("HasAgent"));
        agent.Bind(Button.CommandProperty, new Binding("OpenAgentCommand"));
        actions.Children.Add(agent);
        var link = new Button { FontSize = 11, Content = "Open" };
        link.Classes.Add("link");
        link.Bind(IsVisibleProperty, new Binding("HasUrl"));
        link.Bind(ToolTip.TipProperty, new Binding("Url"));
        link.Bind(Button.CommandProperty, new Binding("OpenLinkCommand"));
        actions.Children.Add(link);
        // The actions are added before the text so that the text stays the filling last child;
        // reversing the order would dock the text instead.
        row.Children.Add(actions);

        var text = new StackPanel { Spacing = 1 };
        var line = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        line.Bind(TextBlock.TextProperty, new Binding("Text"));
        // GetResourceObservable keeps following TextDimBrush, so a theme change updates the colour
        // of rows that already exist.
        line.Bind(TextBlock.ForegroundProperty, line.GetResourceObservable("TextDimBrush"));
        text.Children.Add(line);
        // MaxHeight 64 keeps a long result to a few wrapped lines, so one entry cannot stretch the
        // stage.
        var result = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap, MaxHeight = 64 };
        result.Bind(TextBlock.TextProperty, new Binding("Result"));
        result.Bind(IsVisibleProperty, new Binding("HasResult"));
        result.Bind(TextBlock.ForegroundProperty, result.GetResourceObservable("TextMutedBrush"));
        text.Children.Add(result);
        row.Children.Add(text);
        return row;
    }

    private static Panel BuildOptionsPanel() => new WrapPanel { ItemSpacing = 6, LineSpacing = 6 };

    /// <summary>One option chip; the recommended one is marked.</summary>
    private static Control BuildOptionButton(WorkflowRunOptionViewModel? option)
    {
        // Every visible property comes from bindings on the chip's DataContext. The "accent" class
        // follows IsRecommended, the content is Option, and a click runs ChooseCommand.
        var button = new Button { Padding = new Thickness(9, 3, 9, 3), FontSize = 11.5 };
        button.Classes.Add("outline");
        button.BindClass("accent", new Binding("IsRecommended"), null!);
        button.Bind(ContentControl.ContentProperty, new Binding("Option"));
        button.Bind(Button.CommandProperty, new Binding("ChooseCommand"));
        return button;
    }
}
