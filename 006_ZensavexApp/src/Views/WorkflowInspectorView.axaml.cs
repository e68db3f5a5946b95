/*
 * Routes keyboard, focus and wheel events from the inspector's text fields to field and draft view
 * models. Escape cancels the draft bound to the focused TextBox, while Enter or losing focus
 * commits it. The view remembers the last focused visual, and if that element leaves the visual
 * tree while nothing holds focus, the view takes focus itself. Wheel input over a closed ComboBox
 * scrolls the enclosing ScrollViewer instead.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

public partial class WorkflowInspectorView : UserControl
{
    public WorkflowInspectorView()
    {
        InitializeComponent();
        // Tunnel routing lets Escape and Enter reach the view models before the TextBox handles
        // the key itself.
        AddHandler(KeyDownEvent, OnFieldKeyDown, RoutingStrategies.Tunnel);
        // With handledEventsToo, Backspace and Delete bubbling out of this view are always marked
        // handled, so ancestor handlers that skip handled events never see them.
        AddHandler(KeyDownEvent, OnKeyDownBubbled, RoutingStrategies.Bubble, true);
        // Receives LostFocus even when a child already handled it, so drafts still commit.
        AddHandler(LostFocusEvent, OnFieldLostFocus, RoutingStrategies.Bubble, true);
        AddHandler(PointerWheelChangedEvent, OnWheel, RoutingStrategies.Tunnel);

        Focusable = true;
        // Focusable as a fallback when the focused field goes away, but not a Tab stop.
        IsTabStop = false;
        AddHandler(GotFocusEvent, (_, e) => Remember(e.Source as Visual), RoutingStrategies.Bubble, true);
    }

    private Visual? _lastFocused;

    private void Remember(Visual? focused)
    {
        // Unsubscribing the previous element first keeps at most one detach subscription alive.
        if (ReferenceEquals(_lastFocused, focused)) return;
        if (_lastFocused is not null)
            _lastFocused.DetachedFromVisualTree -= OnLastFocusedDetached;
        _lastFocused = focused;
        if (focused is not null)
            focused.DetachedFromVisualTree += OnLastFocusedDetached;
    }

    /// <summary>
    /// Background priority lets focus changes from the removal settle before KeepFocus checks for a
    /// focused element.
    /// </summary>
    private void OnLastFocusedDetached(object? sender, VisualTreeAttachmentEventArgs e) =>
        Dispatcher.UIThread.Post(KeepFocus, DispatcherPriority.Background);

    private void KeepFocus()
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel?.FocusManager is null || !IsEffectivelyVisible) return;
        if (topLevel.FocusManager.GetFocusedElement() is not null) return;
        // Takes focus only when nothing is focused and the remembered element really left the
        // tree.
        if (_lastFocused is Visual last && !last.IsAttachedToVisualTree())
            Focus();
    }

    private static void OnWheel(object? sender, PointerWheelEventArgs e)
    {
        // An open dropdown keeps the wheel for its own list.
        if ((e.Source as Visual)?.FindAncestorOfType<ComboBox>(true) is not { IsDropDownOpen: false } comboBox) return;
        e.Handled = true;
        if (comboBox.FindAncestorOfType<ScrollViewer>() is { } scroller)
        {
            // Extent 900 and Viewport 400 give max 500; Delta.Y 1 moves Offset.Y from 120 to 70,
            // always clamped to 0..500.
            var max = Math.Max(0, scroller.Extent.Height - scroller.Viewport.Height);
            scroller.Offset = scroller.Offset.WithY(Math.Clamp(scroller.Offset.Y - e.Delta.Y * WheelStep, 0, max));
        }
    }

    internal const string NewRowClass = "workflow-inspector-new-row";
    public const double InspectorWidth = 344;
    private const double WheelStep = 50;

    private static void OnFieldKeyDown(object? sender, KeyEventArgs e)
    {
        // Any modifier leaves the key to other handlers.
        if (e.Source is not TextBox textBox || e.KeyModifiers != KeyModifiers.None) return;
        if (e.Key == Key.Escape)
        {
            if (textBox.DataContext is WorkflowInspectorFieldViewModel field) field.CancelDraft();
            else if (textBox.DataContext is WorkflowInspectorDraftViewModel draft) draft.Cancel();
            else return;
            e.Handled = true;
            return;
        }

        // Single-line fields only: a multiline description keeps Enter for new lines.
        if (e.Key == Key.Enter && !textBox.AcceptsReturn)
        {
            if (textBox.DataContext is WorkflowInspectorFieldViewModel field) field.CommitDraft();
            else if (textBox.DataContext is WorkflowInspectorDraftViewModel draft) draft.Commit();
            else return;
            e.Handled = true;
        }
    }

    private static void OnKeyDownBubbled(object? sender, KeyEventArgs e)
    {
        if (e.Key is Key.Back or Key.Delete) e.Handled = true;
    }

    private static void OnFieldLostFocus(object? sender, RoutedEventArgs e)
    {
        if (e.Source is not TextBox textBox) return;
        if (textBox.DataContext is WorkflowInspectorFieldViewModel field)
        {
            field.CommitDraft();
            return;
        }
        if (textBox.DataContext is not WorkflowInspectorDraftViewModel draft) return;
        // A draft with a Line stays open while focus moves within its new-row container, so
        // switching between its fields does not commit early.
        if (draft.Line is not null)
        {
            var newRow = textBox.GetVisualAncestors().OfType<Control>()
                .FirstOrDefault(c => c.Classes.Contains(NewRowClass));
            if (newRow is not null && e is FocusChangedEventArgs { NewFocusedElement: Visual focused } && (ReferenceEquals(focused, newRow) || newRow.IsVisualAncestorOf(focused)))
                return;
        }
        draft.Commit();
    }

    // A suggestion click closes every flyout still open in the inspector.
    private void OnSuggestionClick(object? sender, RoutedEventArgs e)
    {
        // Posted, so the flyouts close after the click has been processed.
        Dispatcher.UIThread.Post(() =>
        {
            foreach (var flyout in this.GetVisualDescendants().OfType<Button>()
                .Select(b => b.Flyout).OfType<FlyoutBase>().Where(f => f.IsOpen)) flyout.Hide();
        });
    }
}
