using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

/// <summary>
/// Todo list editor for `git rebase -i`. Drag/drop is implemented with pointer handlers on the list + DoDragDropAsync.
/// </summary>
public partial class InteractiveRebaseDialog : Window
{
    /// <summary>
    /// Only the presence of this format is checked; its value is a marker, and the dragged item
    /// itself is taken from _dragItem.
    /// </summary>
    private static readonly DataFormat<string> DragFormat = DataFormat.CreateStringApplicationFormat("zensavex.rebase.todo-item");
    private RebaseTodoItemViewModel? _dragItem;
    private PointerPressedEventArgs? _pressArgs;
    private Point _pressOrigin;

    public InteractiveRebaseDialog()
    {
        InitializeComponent();
        // Tunnel routing lets the list see presses and moves before the rows inside it handle
        // them.
        CommitsList.AddHandler(InputElement.PointerPressedEvent, OnListPointerPressed, RoutingStrategies.Tunnel);
        CommitsList.AddHandler(InputElement.PointerMovedEvent, OnListPointerMoved, RoutingStrategies.Tunnel);
        CommitsList.AddHandler(DragDrop.DropEvent, OnListDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        CommitsList.AddHandler(DragDrop.DragOverEvent, OnListDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is InteractiveRebaseDialogViewModel vm)
        {
            // The flag the view model passes becomes the window's dialog result.
            vm.RequestClose = (confirmed) => Close(confirmed);
        }
    }

    private void OnListPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(CommitsList).Properties.IsLeftButtonPressed == false)
        {
            return;
        }
        _dragItem = ItemViewModelFromSource(e.Source);
        // The press event is kept because DoDragDropAsync must be given the pointer event that
        // began the gesture.
        _pressArgs = e;
        _pressOrigin = e.GetPosition(CommitsList);
    }

    private async void OnListPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_dragItem == null || _pressArgs == null)
        {
            return;
        }
        if (e.GetCurrentPoint(CommitsList).Properties.IsLeftButtonPressed == false)
        {
            _dragItem = null;
            _pressArgs = null;
            return;
        }
        var delta = e.GetPosition(CommitsList) - _pressOrigin;
        // Moving 3 px right and 2 px down still counts as a click; moving 5 px down on either axis
        // starts a drag.
        if (Math.Abs(delta.X) < 4 && Math.Abs(delta.Y) < 4)
        {
            return;
        }
        var item = new DataTransferItem();
        item.Set(DragFormat, "1");
        var data = new DataTransfer();
        data.Add(item);
        var args = _pressArgs;
        try { await DragDrop.DoDragDropAsync(args, data, DragDropEffects.Move); }
        finally
        {
            _dragItem = null;
            _pressArgs = null;
        }
    }

    private void OnListDragOver(object? sender, DragEventArgs e)
    {
        e.DragEffects = e.DataTransfer is not null
            && e.DataTransfer.Contains(DragFormat)
                ? DragDropEffects.Move
                : DragDropEffects.None;
    }

    private void OnListDrop(object? sender, DragEventArgs e)
    {
        if (DataContext is not InteractiveRebaseDialogViewModel vm)
        {
            return;
        }
        var data = e.DataTransfer;
        if (data is null || !data.Contains(DragFormat))
        {
            return;
        }
        var from = _dragItem;
        if (from == null)
        {
            return;
        }
        var srcIndex = vm.Commits!.IndexOf(from);
        if (srcIndex < 0)
        {
            return;
        }
        var target = ItemViewModelFromSource(e.Source);
        // A drop on list space with no row under it targets the last index; with 5 items, dstIndex
        // is 4.
        var dstIndex = target == null
            ? vm.Commits!.Count - 1
            : vm.Commits!.IndexOf(target);
        // A row whose item is not in Commits gives -1, and the drop is ignored.
        if (dstIndex < 0)
        {
            return;
        }
        vm.MoveItem(srcIndex, dstIndex);
    }

    private static RebaseTodoItemViewModel? ItemViewModelFromSource(object? source)
    {
        if (source is not Visual visual)
        {
            return null;
        }
        // The source may be a child element of the row; climb until we reach the ListBoxItem.
        var container = visual as ListBoxItem ?? visual.FindAncestorOfType<ListBoxItem>();
        return container?.DataContext as RebaseTodoItemViewModel;
    }
}
