/*
 * Connects the workflow setup chat composer and scroller to a WorkflowSetupViewModel held in _vm.
 * A tunnelling key handler turns plain Enter into the view model's send command. The data-context
 * handler moves collection and property subscriptions from the old view model to the new one.
 * Added messages and changes to five status flags each queue a scroll to the chat's end.
 */
using System;
using System.Collections.Specialized;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

public partial class WorkflowSetupView : UserControl
{
    private WorkflowSetupViewModel? _vm;

    public WorkflowSetupView()
    {
        InitializeComponent();

        // Enter sends; Shift+Enter inserts a newline.
        SetupComposer.AddHandler(KeyDownEvent, OnComposerKeyDown, RoutingStrategies.Tunnel);
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// Pure decision: should this key press send the chat message? Plain Enter sends;
    /// anything involving Shift (or other modifiers) lets the TextBox insert a newline.
    /// </summary>
    internal static bool IsSendKey(Key key, KeyModifiers modifiers)
    {
        return key == Key.Enter
               && modifiers == KeyModifiers.None;
    }

    private void OnComposerKeyDown(object? sender, KeyEventArgs e)
    {
        if (!IsSendKey(e.Key, e.KeyModifiers))
            return;

        // Enter is marked handled even when sending is disabled, so it never inserts a newline.
        e.Handled = true;
        var vm = _vm;
        if (vm is not null && vm.SendCommand.CanExecute(null))
            vm.SendCommand.Execute(null);
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Detaching from the previous view model first avoids duplicate handlers and stops it from
        // scrolling this view.
        if (_vm is not null)
        {
            _vm.Messages.CollectionChanged -= OnMessagesChanged;
            _vm.PropertyChanged -= OnViewModelPropertyChanged;
        }

        _vm = DataContext as WorkflowSetupViewModel;

        if (_vm is not null)
        {
            _vm.Messages.CollectionChanged += OnMessagesChanged;
            _vm.PropertyChanged += OnViewModelPropertyChanged;
        }

        ScrollChatToEnd();
    }

    private void OnMessagesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == NotifyCollectionChangedAction.Add)
            ScrollChatToEnd();
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(WorkflowSetupViewModel.HasQuestion)
            or nameof(WorkflowSetupViewModel.IsThinking)
            or nameof(WorkflowSetupViewModel.HasConnection)
            or nameof(WorkflowSetupViewModel.HasFailure)
            or nameof(WorkflowSetupViewModel.IsSaved))
            ScrollChatToEnd();
    }

    private void ScrollChatToEnd()
        => Dispatcher.UIThread.Post(() => SetupChatScroller.ScrollToEnd(), DispatcherPriority.Background);
}
