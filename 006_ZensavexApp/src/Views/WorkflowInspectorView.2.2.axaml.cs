/*
 * Supplies the inspector control's XAML loading plus static factories for brush converters and
 * cell data templates. Each template builds a fresh TextBox per draft row, whose bindings resolve
 * against that row's draft view model as data context.
 */
using System;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Zensavex.App.Converters;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

/// <summary>
/// The Step-Editor inspector UserControl. Editable cells bind their text two-way.
/// </summary>
public partial class WorkflowInspectorView : UserControl
{
    public WorkflowInspectorView()
    {
        // Loads the paired XAML into this instance; the control's content exists only after this
        // call.
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Returns whatever the converter's ProvideValue yields for the given service provider.
    /// </summary>
    private static object CreateNodeBrushConverter(IServiceProvider services) =>
        new WorkflowNodeBrushConverter().ProvideValue(services);

    private static object CreateTriggerBrushConverter(IServiceProvider services) =>
        new WorkflowTriggerBrushConverter().ProvideValue(services);

    /// <summary>
    /// Builds a cell template; the extra classes follow the shared
    /// "workflow-inspector-cell" class, e.g. "mono" or "mono", "suggest".
    /// </summary>
    private static IDataTemplate CreateCellTemplate(params string[] classes) =>
        new FuncDataTemplate<WorkflowInspectorDraftViewModel>((_, _) => CreateCell(classes));

    private static IDataTemplate CreateCustomCellTemplate() =>
        new FuncDataTemplate<WorkflowInspectorDraftViewModel>((_, _) => CreateCustomCell());

    private static TextBox CreateCell(params string[] classes)
    {
        var cell = new TextBox();
        cell.Classes.Add("workflow-inspector-cell");
        // With no extra classes the array is empty and only the shared class applies.
        cell.Classes.AddRange(classes);
        // Two-way so typing writes back to the draft's Value, not just displays it.
        cell.Bind(TextBox.TextProperty, new Binding("Value") { Mode = BindingMode.TwoWay });
        cell.Bind(TextBox.PlaceholderTextProperty, new Binding("Placeholder"));
        // When IsEditable is false the whole cell is disabled, blocking edits.
        cell.Bind(InputElement.IsEnabledProperty, new Binding("IsEditable"));
        cell.Bind(AutomationProperties.NameProperty, new Binding("AutomationName"));
        cell.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));
        return cell;
    }
}
