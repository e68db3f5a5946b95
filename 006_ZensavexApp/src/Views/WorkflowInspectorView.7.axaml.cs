/*
 * Turns user edits in the workflow inspector into view-model updates, change notifications and a
 * refreshed 3D preview. Each handler checks for a WorkflowInspectorViewModel as DataContext,
 * applies the change to it, raises ShapeParameterChanged and then starts a preview render. The
 * render waits briefly, reads the GLB from the view model again, and cancels the previous render
 * through the shared _previewRenderCancellation field. A nested builder creates the input
 * controls, which are bound by property name to their row view models.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Zensavex.App.Services.DocumentRendering;
using Zensavex.App.Services.Workflow;
using Zensavex.App.ViewModels;
using Zensavex.Domain.Models;

namespace Zensavex.App.Views;

public partial class WorkflowInspectorView : UserControl
{
    #region Domain Events

    public event EventHandler<WorkflowShapeParameterChangedEventArgs>? ShapeParameterChanged;

    #endregion

    #region Constructors and Destructors

    public WorkflowInspectorView()
    {
        InitializeComponent();
        // Registered for the bubbling event, so it receives LostFocus from every TextBox inside
        // the view, including the builder's text boxes.
        AddHandler(TextBox.LostFocusEvent, OnEditableFieldLostFocus, RoutingStrategies.Bubble);
        AttachedToVisualTree += OnAttachedToVisualTree;
    }

    #endregion

    #region Event Handling Methods

    private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // Unsubscribes on the first attach, so a later re-attach does not post another initial
        // render.
        AttachedToVisualTree -= OnAttachedToVisualTree;
        // Background priority runs the first render only after the dispatcher's higher-priority
        // pending work.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => _ = SchedulePreviewRenderAsync(), Avalonia.Threading.DispatcherPriority.Background);
    }

    #endregion

    #region Private Methods

    private void OnChecked(object? sender, RoutedEventArgs e)
    {
        // The option key travels in the RadioButton's Tag; a sender without a string Tag is
        // ignored.
        if (DataContext is not WorkflowInspectorViewModel viewModel
            || sender is not RadioButton { Tag: string optionKey })
        {
            return;
        }

        viewModel.SetOptionChoice(optionKey);
        RaiseShapeParameterChanged();
        _ = SchedulePreviewRenderAsync();
    }

    #endregion

    #region Private Methods

    private void OnCommitTextFieldClicked(object? sender, RoutedEventArgs e)
    {
        // The Button's Tag carries the text-input view model that is to be committed.
        if (DataContext is not WorkflowInspectorViewModel viewModel
            || sender is not Button { Tag: WorkflowInspectorTextInputViewModel field })
        {
            return;
        }

        viewModel.CommitTextField(field);
        RaiseShapeParameterChanged();
        _ = SchedulePreviewRenderAsync();
    }

    #endregion

    #region Private Methods

    private void OnEditableFieldLostFocus(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not WorkflowInspectorViewModel viewModel)
        {
            return;
        }

        // Commits only when the blurred TextBox's DataContext equals, by ==, the view model's
        // current TextField; any other TextBox losing focus does nothing.
        if (e.Source is TextBox { DataContext: WorkflowInspectorTextInputViewModel focusedField }
            && viewModel.TextField == focusedField)
        {
            viewModel.CommitTextField(focusedField);
            RaiseShapeParameterChanged();
            _ = SchedulePreviewRenderAsync();
        }
    }

    #endregion

    #region Private Methods

    private void OnLoadPresetClicked(object? sender, RoutedEventArgs e)
    {
        // Without a preset on the graph the click does nothing: no event fires and no render
        // starts.
        if (DataContext is not WorkflowInspectorViewModel viewModel
            || viewModel.Graph.Preset is null)
        {
            return;
        }

        viewModel.LoadPreset(viewModel.Graph.Preset);
        RaiseShapeParameterChanged();
        _ = SchedulePreviewRenderAsync();
    }

    #endregion

    #region Private Methods

    private void RaiseShapeParameterChanged()
    {
        if (DataContext is not WorkflowInspectorViewModel viewModel)
        {
            return;
        }

        // Fallback order is the preview render node, then the selected node, then Finish. For
        // example, with no PreviewRenderNodeId and nothing selected, the event carries
        // WorkflowNodeIds.Finish.
        var nodeId = viewModel.Graph.PreviewRenderNodeId ?? viewModel.SelectedNode?.Id ?? WorkflowNodeIds.Finish;
        ShapeParameterChanged?.Invoke(this, new WorkflowShapeParameterChangedEventArgs(nodeId, viewModel.Context));
    }

    /// <summary>
    /// Clears the preview at once when no GLB resolves. Otherwise it waits 350 ms, checks again and
    /// shows the GLB found by that second lookup. Calls are not merged: each one that survives its
    /// wait starts its own render.
    /// </summary>
    private async Task SchedulePreviewRenderAsync()
    {
        if (DataContext is not WorkflowInspectorViewModel viewModel)
        {
            return;
        }

        if (!viewModel.TryGetResolvedGlbForPreview(out var glbFile))
        {
            await PreviewWebView.ClearAsync();
            return;
        }

        await Task.Delay(TimeSpan.FromMilliseconds(350));

        // DataContext may have changed during the delay, so it is read again rather than reusing
        // viewModel.
        if (DataContext is not WorkflowInspectorViewModel current
            || !current.TryGetResolvedGlbForPreview(out var trailingGlbFile))
        {
            await PreviewWebView.ClearAsync();
            return;
        }

        // Cancels and disposes the prior source before replacing it, so only the newest render
        // keeps a live token.
        _previewRenderCancellation?.Cancel();
        _previewRenderCancellation?.Dispose();
        var cancellation = new CancellationTokenSource();
        _previewRenderCancellation = cancellation;
        await PreviewWebView.ShowGlbAsync(trailingGlbFile, cancellation.Token);
    }

    #endregion

    #region Fields

    /// <summary>
    /// Holds the source for the most recent render started by SchedulePreviewRenderAsync; null
    /// until the first render begins.
    /// </summary>
    private CancellationTokenSource? _previewRenderCancellation;

    #endregion

    #region Nested Types

    /// <summary>
    /// Binding paths are plain strings resolved against each control's DataContext at runtime, so a
    /// renamed view-model property fails silently rather than at compile time.
    /// </summary>
    private static class InspectorViewBuilder
    {
        public static Control BuildTextInputRow()
        {
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
            };

            var input = new TextBox
            {
                Width = 72,
            };
            input.Classes.Add("workflow-inspector-input");
            // TwoWay writes typed text back into the row's Text. Committing happens separately,
            // through the button or lost focus.
            input.Bind(TextBox.TextProperty, new Binding("Text") { Mode = BindingMode.TwoWay });
            input.Bind(TextBox.PlaceholderTextProperty, new Binding("Placeholder"));
            input.Bind(InputElement.IsEnabledProperty, new Binding("IsEditable"));
            input.Bind(AutomationProperties.NameProperty, new Binding("Label"));
            input.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));
            row.Children.Add(input);

            var unit = new TextBlock();
            unit.Classes.Add("workflow-inspector-unit");
            unit.Bind(TextBlock.TextProperty, new Binding("Unit"));
            unit.Bind(Visual.IsVisibleProperty, new Binding("HasUnit"));
            row.Children.Add(unit);

            return row;
        }

        public static Control BuildOptionComboBox()
        {
            var comboBox = new ComboBox();
            comboBox.Classes.Add("workflow-inspector-input");
            comboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("Options"));
            comboBox.Bind(ComboBox.SelectedItemProperty, new Binding("SelectedOption") { Mode = BindingMode.TwoWay });
            comboBox.Bind(ComboBox.PlaceholderTextProperty, new Binding("SelectionPlaceholder"));
            comboBox.Bind(InputElement.IsEnabledProperty, new Binding("IsEditable"));
            comboBox.Bind(AutomationProperties.NameProperty, new Binding("Label"));
            comboBox.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));
            // The template ignores its arguments and builds a new Label-bound TextBlock for each
            // option.
            comboBox.ItemTemplate = new FuncDataTemplate<WorkflowInspectorOptionViewModel>((_, _) => BuildOptionItem());
            return comboBox;
        }

        public static Control BuildOptionItem()
        {
            var item = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
            };
            item.Bind(TextBlock.TextProperty, new Binding("Label"));
            return item;
        }
    }

    #endregion
}
