using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Zensavex.App.ViewModels.Onboarding;

namespace Zensavex.App.Views;

/// <summary>
/// The Getting started checklist. While a
/// <see cref="GettingStartedChecklistViewModel"/> is its data context, the view
/// lends that view model a clipboard copy action.
/// </summary>
public partial class GettingStartedChecklistView : UserControl
{
    /// <summary>
    /// Created once so every lend and release compares against the same delegate instance; a method
    /// group converted at each use could yield a different instance and the ReferenceEquals check
    /// would fail.
    /// </summary>
    private readonly Func<string, Task> _copy;

    public GettingStartedChecklistView()
    {
        InitializeComponent();
        _copy = CopyToClipboardAsync;
        DataContextChanged += (_, _) => OnDataContextChanged();

        if (this.FindControl<Button>("ChecklistCloseButton") is { } closeButton)
            closeButton.Click += (_, _) => KeyboardCloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Raised when the close button is clicked or Esc is pressed; the host closes
    /// the popover in response.
    /// </summary>
    public event EventHandler? KeyboardCloseRequested;

    private GettingStartedChecklistViewModel? _vm;

    /// <summary>
    /// Lend <see cref="_copy"/> only while <see cref="_vm"/> is our own view
    /// model, and clear it on the previous view model only if it is still ours.
    /// </summary>
    private void OnDataContextChanged()
    {
        // Another view may have lent its own action to this view model since; only clear what this
        // view lent.
        if (_vm != null && ReferenceEquals(_vm.CopyText, _copy))
            _vm.CopyText = null;

        _vm = DataContext as GettingStartedChecklistViewModel;
        // An action already present is left in place, so the first lender keeps ownership.
        if (_vm != null && _vm.CopyText == null)
            _vm.CopyText = _copy;
    }

    private Task CopyToClipboardAsync(string text)
    {
        // Null while the view is not attached to a window; the copy then completes without doing
        // anything.
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        return clipboard == null ? Task.CompletedTask : clipboard.SetTextAsync(text);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Esc closes the checklist and asks the host to close the popover.
        if (e.Key == Key.Escape && _vm != null)
        {
            // Without a view model, Esc falls through to the base handler.
            _vm.CloseCommand.Execute(null);
            KeyboardCloseRequested?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
            return;
        }

        base.OnKeyDown(e);
    }
}
