using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Input;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

/// <summary>
/// The editor's constructor and the problem row its issues list calls but none defines.
/// </summary>
public partial class WorkflowEditorView
{
    public WorkflowEditorView()
    {
        InitializeComponent();
        this.FindControl<Decorator>("WorkflowSurfacePresenter")!.Child = WorkflowSurfaceHosting.For("Surface");
        // Ctrl+S (Cmd+S on macOS) is the document save the editor's CanSaveByKey gates, unless a surface field
        // holds the keyboard for its own text entry.
        KeyDown += (_, e) =>
        {
            var save = OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;
            if (e.Key != Key.S || e.KeyModifiers != save || DataContext is not WorkflowEditorViewModel editor || editor.Surface.IsEditingText)
                return;
            e.Handled = true;
            if (editor.SaveCommand.CanExecute(null)) editor.SaveCommand.Execute(null);
        };
    }

    /// <summary>One problem (<see cref="WorkflowProblemViewModel"/>): a tone dot, its label and its hint.</summary>
    private Control BuildProblemRow()
    {
        var tone = CreateToneConverter();
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 9, Margin = new Thickness(9, 5, 9, 5) };
        grid.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));
        var dot = new Ellipse { Width = 6, Height = 6, Margin = new Thickness(0, 5, 0, 0), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top };
        dot.Bind(Shape.FillProperty, new Binding("Tone") { Converter = tone });
        grid.Children.Add(dot);
        var text = new StackPanel { Spacing = 2 };
        Grid.SetColumn(text, 1);
        var label = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        text.Children.Add(label);
        var hint = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap };
        hint.Bind(TextBlock.TextProperty, new Binding("Hint"));
        hint.Bind(IsVisibleProperty, new Binding("HasHint"));
        hint.Bind(TextBlock.ForegroundProperty, hint.GetResourceObservable("TextMutedBrush"));
        text.Children.Add(hint);
        grid.Children.Add(text);
        return grid;
    }
}
