/*
 * Maps keys to workflow-library actions: Escape closes the active workflow, Delete or Backspace
 * deletes its transfers, Up and Down move focus through the trim rows, and Ctrl+Z undoes.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

public partial class WorkflowLibraryView : UserControl
{
    protected override void OnKeyDown(KeyEventArgs e)
    {
        // While a tab is being renamed, its editor gets every key, so Backspace edits the name
        // instead of deleting transfers.
        if (e.Source is Control { DataContext: WorkflowTab { IsRenaming: true } }) return;
        if (DataContext is not WorkflowLibraryViewModel vm) return;

        switch (e.Key)
        {
            case Key.Escape:
                if (vm.ActiveWorkflow is { } active)
                    e.Handled = vm.Workflows.CloseWorkflow(active) || e.Handled;
                break;
            case Key.Delete or Key.Back:
                if (vm.ActiveWorkflow is not null) { vm.DeleteTransfersCommand.Execute(false); e.Handled = true; }
                break;
            case Key.Up or Key.Down:
                var rows = vm.Trim.Rows;
                if (rows.Count == 0) return;
                // With nothing focused, sel is -1, so Down focuses row 0 and Up yields -1, which
                // is rejected below.
                var sel = vm.Trim.FocusedTransfer?.Index ?? -1;
                var next = e.Key == Key.Up ? sel - 1 : sel + 1;
                // Stepping past either end leaves the event unhandled.
                if (next < 0 || next >= rows.Count) return;
                vm.Trim.NarrowAndFocus(next);
                e.Handled = true;
                break;
            // Modifiers must equal Control exactly, so Ctrl+Shift+Z does not match.
            case Key.Z when e.KeyModifiers == KeyModifiers.Control:
                vm.ActiveWorkflow?.UndoCommand.Execute(null);
                e.Handled = true;
                break;
        }
    }
}
