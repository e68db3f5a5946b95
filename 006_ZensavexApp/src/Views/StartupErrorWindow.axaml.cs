/*
 * Copies the bound startup error view model's clipboard text to the window's clipboard on request,
 * swallowing failures.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

public partial class StartupErrorWindow : Window
{
    public StartupErrorWindow()
    {
        InitializeComponent();
        this.WireRequestClose();
    }

    private async void OnCopyDetails(object sender, RoutedEventArgs e)
    {
        // Without a StartupErrorViewModel as data context there is nothing to copy.
        if (DataContext is not StartupErrorViewModel viewModel) return;

        try
        {
            // No top level or clipboard means the copy is quietly skipped.
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is not null)
                await clipboard.SetTextAsync(viewModel.ClipboardText);
        }
        catch
        {
            // Clipboard can throw in unusual environments; the user can still read the text.
        }
    }
}
