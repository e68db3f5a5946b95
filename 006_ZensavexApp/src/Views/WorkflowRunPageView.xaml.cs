/*
 * Builds run chips in code: items flow in a wrap panel, and each becomes a button bound to its
 * item's IsSelected, Label and SelectCommand. InitializeComponent loads the control's XAML.
 */
namespace Zensavex.App.Views;


using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml;

using Zensavex.App.Logging;
using Zensavex.App.ViewModels;

public partial class WorkflowRunPageView : UserControl
{
    private static ITemplate<Panel?> RunChipsPanelTemplate { get; } =
        new FuncTemplate<Panel?>(() => new WrapPanel());

    private static IDataTemplate RunChipTemplate { get; } =
        new FuncDataTemplate<object>((item, scope) => CreateRunChip());

    private static Button CreateRunChip()
    {
        var button = new Button();
        button.Classes.Add("run-chip");
        // Paired bindings on IsSelected and its negation give a selected chip the accent class and
        // every other chip the outline class.
        button.BindClass("accent", new Binding("IsSelected"), null);
        button.BindClass("outline", new Binding("!IsSelected"), null);
        button.Bind(ContentControl.ContentProperty, new Binding("Label"));
        button.Bind(AutomationProperties.NameProperty, new Binding("Label"));
        button.Bind(Button.CommandProperty, new Binding("SelectCommand"));
        return button;
    }

    private void InitializeComponent()
    {
        global::Avalonia.Markup.Xaml.XamlLoader.Load(this);
    }
}
