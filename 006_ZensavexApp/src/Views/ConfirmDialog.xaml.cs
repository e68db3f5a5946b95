/*
 * Confirmation window that closes with the view model's boolean result, focuses confirm or cancel
 * when opened, then starts the view model's load. One token source ties that load to the window's
 * lifetime.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

public partial class ConfirmDialog : Window
{
    private readonly CancellationTokenSource _loadCts = new();

    public ConfirmDialog()
    {
        InitializeComponent();

        Opened += OnOpened;
        Closed += OnClosed;
    }

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Each new view model gets a close callback, so its confirm or cancel decision becomes
        // this window's result.
        if (DataContext is ConfirmDialogViewModel vm)
            vm.RequestClose = confirmed => Close(confirmed);
    }

    private async void OnOpened(object? sender, System.EventArgs e)
    {
        if (DataContext is ConfirmDialogViewModel vm)
        {
            if (vm.IsConfirmDefault)
            {
                // If confirming is the default but not yet allowed, neither button gets focus.
                if (vm.CanConfirm) ConfirmButton.Focus();
            }
            else
            {
                CancelButton.Focus();
            }

            await vm.StartLoadAsync(_loadCts.Token);
        }
    }

    /// <summary>
    /// Cancelling here stops a load still running when the dialog closes.
    /// </summary>
    private void OnClosed(object? sender, System.EventArgs e) => _loadCts.Cancel();
}
