using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

/// <summary>
/// The new-workflow dialog: a name, then a starting point chosen from cards — the
/// fixed cards and the template groups the view model found. Enter activates the
/// focused card, Up/Down move focus between cards, and a double-click on a card
/// activates it. While a creation is running, CloseableDialogExtensions decides
/// whether a close is turned away.
/// </summary>
public partial class CreateWorkflowDialog : Window
{
    public CreateWorkflowDialog()
    {
        InitializeComponent();

        Opened += (_, _) =>
        {
            if (this.FindControl<TextBox>("WorkflowNameBox") is { } nameBox)
            {
                nameBox.Focus();
                nameBox.SelectAll();
            }
            // Fire-and-forget: the dialog is shown at once and the template list fills in while it
            // stays open.
            if (DataContext is CreateWorkflowDialogViewModel vm)
                _ = vm.LoadTemplatesAsync();
            ReportProblemDialog.KeepOnScreen(this);
        };
        Resized += (_, e) =>
        {
            // Only layout-driven resizes (SizeToContent growing as templates load) are re-clamped,
            // posted so the check runs after the new size is applied.
            if (e.Reason == WindowResizeReason.Layout)
                Avalonia.Threading.Dispatcher.UIThread.Post(
                    () => ReportProblemDialog.KeepOnScreen(this),
                    Avalonia.Threading.DispatcherPriority.Normal);
        };
        Closing += (_, e) =>
        {
            if (CloseableDialogExtensions.RefusesClose(e.CloseReason, e.IsProgrammatic,
                    DataContext is CreateWorkflowDialogViewModel { IsCreating: true }))
                e.Cancel = true;
        };

        WorkflowStartCards.AddHandler(KeyDownEvent, OnCardsKeyDown, RoutingStrategies.Tunnel);
        // Tunnel with handledEventsToo so the double-click is still seen after the card Button has
        // handled the press; without it the second click never reaches this handler.
        WorkflowStartCards.AddHandler(PointerPressedEvent, OnCardsPointerPressed,
            RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    /// <summary>The class that marks a starting-point card Button.</summary>
    private const string CardClass = "workflow-start";

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is CreateWorkflowDialogViewModel vm)
        {
            // Set on every data context change so the view model always closes this window
            // instance.
            vm.RequestClose = confirmed => Close(confirmed);
            vm.CopyText = text => Clipboard is { } cb ? cb.SetTextAsync(text) : Task.CompletedTask;
        }
    }

    // Enter activates the focused card; Down and Up move focus to the next or
    // previous card. The keys are taken on the way down, before the card Button
    // sees them, and only when no modifier is held.
    private void OnCardsKeyDown(object? sender, KeyEventArgs e)
    {
        // Any modifier passes the key through untouched, so shortcut combinations still reach the
        // card and the window.
        if (e.KeyModifiers != KeyModifiers.None
            || CardOf(e.Source) is not { } card
            || DataContext is not CreateWorkflowDialogViewModel vm)
            return;

        switch (e.Key)
        {
            case Key.Enter:
                // Marking Enter handled here keeps it from also reaching the card Button and the
                // default Create button.
                e.Handled = true;
                _ = vm.ActivateAsync(card.DataContext as WorkflowStartCardViewModel);
                break;
            case Key.Up:
            case Key.Down:
                e.Handled = true;
                MoveFocus(card, e.Key == Key.Down ? 1 : -1);
                break;
        }
    }

    private void OnCardsPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // The import card is excluded, so a double-click on it only runs the Button's own
        // single-click command and does not call ActivateAsync a second time.
        if (e.ClickCount == 2
            && e.GetCurrentPoint(this).Properties.IsLeftButtonPressed
            && CardOf(e.Source) is { } card
            && card.DataContext is WorkflowStartCardViewModel { IsImport: false } vm
            && DataContext is CreateWorkflowDialogViewModel dialog)
        {
            e.Handled = true;
            _ = dialog.ActivateAsync(vm);
        }
    }

    private void MoveFocus(Button from, int step)
    {
        var cards = Cards();
        var index = cards.IndexOf(from);
        // A card that is hidden, or no longer among the visible cards, gives -1 and focus stays
        // where it is.
        if (index < 0)
            return;
        // Focus stops at the first and last card rather than wrapping; at an end the move is a
        // no-op.
        var target = Math.Clamp(index + step, 0, cards.Count - 1);
        if (target == index)
            return;
        cards[target].Focus(NavigationMethod.Directional);
        cards[target].BringIntoView();
    }

    /// <summary>The effectively visible start cards in visual order, collected
    /// fresh on each call.</summary>
    private List<Button> Cards() =>
        WorkflowStartCards.GetVisualDescendants().OfType<Button>()
            .Where(b => b.Classes.Contains(CardClass) && b.IsEffectivelyVisible)
            .ToList();

    /// <summary>The start card the visual belongs to, or null when the gesture
    /// didn't start on one.</summary>
    private static Button? CardOf(object? source)
    {
        for (Visual? v = source as Visual; v != null; v = v.GetVisualParent())
        {
            if (v is Button card && card.Classes.Contains(CardClass))
                return card;
        }
        return null;
    }
}
