/*
 * Code-behind for a settings view with inline edit fields for renaming a profile row and adding an
 * account. When an edit panel becomes visible, its first text box gets focus. An edit whose draft
 * is unchanged is cancelled on a plain Escape. It is also closed when focus leaves, unless focus
 * moved inside the enclosing edit-actions panel.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

public partial class WorkspacesSettingsView : UserControl
{
    public WorkspacesSettingsView()
    {
        InitializeComponent();
    }

    private void OnInlineFieldPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != IsVisibleProperty ||
            e.NewValue is not true ||
            sender is not SettingsEditActionsView view)
            return;

        // Posting at Loaded priority lets the panel's visual tree be built before searching it for
        // the first TextBox.
        Dispatcher.UIThread.Post(
            () => view.GetVisualDescendants().OfType<TextBox>().FirstOrDefault()?.Focus(NavigationMethod.Tab),
            DispatcherPriority.Loaded);
    }

    private void OnAccountNameKeyDown(object? sender, KeyEventArgs e)
    {
        // A draft with changes stays open on Escape, so typed text is not discarded by accident.
        if (e.Key != Key.Escape || e.KeyModifiers != KeyModifiers.None ||
            sender is not Control { DataContext: ClaudeProfileRowViewModel { RenameDraft.IsDirty: false } row })
            return;

        e.Handled = true;
        row.Owner?.CancelRenameClaudeProfileCommand.Execute(row);
    }

    private void OnAccountNameLostFocus(object? sender, RoutedEventArgs e)
    {
        // Dirty or saving drafts are never auto-closed on focus loss.
        if (sender is not Control { DataContext: ClaudeProfileRowViewModel row } ||
            row.RenameDraft is not { IsDirty: false, IsSaving: false })
            return;

        // Deferred so the focus manager reports the element that just received focus, not the
        // field losing it.
        Dispatcher.UIThread.Post(() => CloseUnlessFocused((Control)sender,
            () => row.IsRenaming = false));
    }

    private void OnNewAccountKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || e.KeyModifiers != KeyModifiers.None ||
            DataContext is not WorkspacesSettingsViewModel
            {
                NewAccountDraft.IsDirty: false
            } vm)
            return;

        e.Handled = true;
        vm.CancelAddAccountCommand.Execute(null);
    }

    private void OnNewAccountLostFocus(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not WorkspacesSettingsViewModel vm ||
            vm.NewAccountDraft is not { IsDirty: false, IsSaving: false })
            return;

        if (sender is Control field)
            Dispatcher.UIThread.Post(() => CloseUnlessFocused(field,
                () => vm.IsAddingAccount = false));
    }

    private static void CloseUnlessFocused(Control field, Action close)
    {
        // With nothing focused, the check is skipped and the edit closes.
        var focused = TopLevel.GetTopLevel(field)?.FocusManager?.GetFocusedElement() as Visual;
        if (focused is not null)
        {
            var actions = field.FindAncestorOfType<SettingsEditActionsView>();
            // Focus on the actions panel or any of its descendants, such as its buttons, keeps the
            // edit open.
            if (actions is not null && (focused == actions || focused.GetVisualAncestors().Contains(actions)))
                return;
        }
        close();
    }
}
