using System;
using System.Collections.Generic;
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

public partial class WorkflowLibraryView : UserControl
{
    const string MenuRowClass = "new-workflow-row";
    
    public WorkflowLibraryView()
    {
        InitializeComponent();

        if (NewWorkflowButton.Flyout is PopupFlyoutBase popupFlyout)
        {
            popupFlyout.Opening += OnNewWorkflowMenuOpening;
            popupFlyout.Opened += OnNewWorkflowMenuOpened;
        }

        // Arrow keys move between the menu's focusable rows. Handled in the
        // tunnel phase on the menu panel so the flyout's own directional focus
        // navigation never sees them.
        NewWorkflowMenu.AddHandler(InputElement.KeyDownEvent, OnNewWorkflowMenuKeyDown, RoutingStrategies.Tunnel);
    }

    void OnNewWorkflowMenuOpening(object? sender, EventArgs e)
    {
        // Each open refreshes the source templates.
        if (DataContext is WorkflowLibraryViewModel viewModel)
            _ = viewModel.RefreshSourceTemplatesAsync();
    }

    void OnNewWorkflowMenuOpened(object? sender, EventArgs e)
    {
        // Defer until the popup has mounted and the sizing pass has run, so
        // focusing the first row doesn't fail silently.
        Dispatcher.UIThread.Post(() =>
        {
            var first = MenuRows().FirstOrDefault();
            first?.Focus(NavigationMethod.Directional);
        }, DispatcherPriority.Input);
    }

    void OnNewWorkflowMenuKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyModifiers != KeyModifiers.None || e.Key is not (Key.Down or Key.Up or Key.Home or Key.End))
            return;

        var rows = MenuRows();
        // With no usable rows the key stays unhandled and keeps its default behaviour.
        if (rows.Count == 0)
            return;

        e.Handled = true;    // Down must NOT fall through to the flyout's focus navigation.

        var current = RowOf(e.Source);
        // Index is -1 when the key came from outside any row; Up and Down then land on the first
        // row.
        var index = current is null ? -1 : rows.IndexOf(current);

        var target = e.Key switch
        {
            Key.Home => 0,
            Key.End => rows.Count - 1,
            Key.Down => index < 0 ? 0 : Math.Min(index + 1, rows.Count - 1),
            _ => index < 0 ? 0 : Math.Max(index - 1, 0),   // Up
        };
        rows[target].Focus(NavigationMethod.Directional);
        rows[target].BringIntoView();
    }

    void OnNewWorkflowRowClick(object? sender, RoutedEventArgs e)
    {
        // Every menu row is a Button whose Command + CommandParameter do the
        // actual work.
        if (sender is not Button button)
            return;

        // The menu still closes when the command cannot execute.
        if (button.Command is { } command && command.CanExecute(button.CommandParameter))
            command.Execute(button.CommandParameter);

        e.Handled = true;    // the command/parameter is the whole story for this event
        NewWorkflowButton.Flyout?.Hide();
    }

    /// <summary>
    /// Hidden and disabled rows are excluded, so arrow keys skip them and indices refer to this
    /// filtered list.
    /// </summary>
    List<Button> MenuRows()
        => NewWorkflowMenu.GetVisualDescendants().OfType<Button>()
            .Where(b => b.Classes.Contains(MenuRowClass) && b.IsEffectivelyVisible && b.IsEffectivelyEnabled)
            .ToList();

    static Button? RowOf(object? source)
    {
        // The key source may be a child inside the row, so walk up to the enclosing row button.
        for (Visual? visual = source as Visual; visual is not null; visual = visual.GetVisualParent())
        {
            if (visual is Button { } button && button.Classes.Contains(MenuRowClass))
                return button;
        }
        return null;
    }

    void OnRunSettingPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != InputElement.IsEffectivelyEnabledProperty || sender is not InputElement element)
            return;

        // Capture only when the element held keyboard-visible focus as it became disabled, so
        // focus set by pointer is never handed back later.
        if (e.NewValue is false && element.IsFocused && element.Classes.Contains(":focus-visible"))
            _runSettingFocus = (element, element.DataContext);
        else if (e.NewValue is true && ReferenceEquals(element, _runSettingFocus?.Element))
            Dispatcher.UIThread.Post(GiveRunSettingFocusBack, DispatcherPriority.Input);
    }

    void GiveRunSettingFocusBack()
    {
        // The capture is cleared before any check, so a recorded element gets at most one restore
        // attempt.
        if (_runSettingFocus is not var (element, rowContext))
            return;
        _runSettingFocus = null;

        // If the element now shows a different item, it is no longer the same run setting, so
        // focus is not restored.
        if (!ReferenceEquals(element.DataContext, rowContext))
            return;
        var focusManager = TopLevel.GetTopLevel(element)?.FocusManager;
        // Restore only when nothing else has focus, so focus the user moved elsewhere meanwhile is
        // not taken back.
        if (focusManager is not null && focusManager.GetFocusedElement() is null)
            element.Focus(NavigationMethod.Tab);
    }
}
