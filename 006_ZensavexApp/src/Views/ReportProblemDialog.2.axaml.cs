using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

/// <summary>
/// The "Report a problem" dialog. It has a description box and a "What will be sent" preview, which
/// lists the description and the report items. It also shows size and privacy notes, soft-advice and
/// token warnings, and Save / Cancel / Send actions. A "Preparing the report…" row shows while the
/// report is being built. After sending, the report ID is shown with a "Copy ID" link.
/// Ctrl+Enter fires Send. Esc triggers Cancel.
/// </summary>
public partial class ReportProblemDialog : Window
{
    public ReportProblemDialog()
    {
        InitializeComponent();
    }

    private ReportProblemDialogViewModel? ViewModel => DataContext as ReportProblemDialogViewModel;

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Either key value counts as Enter. Ctrl+Enter is marked handled so a multi-line
        // description box does not also insert a newline; other keys go to the base handler, which
        // keeps Esc reaching the IsCancel button.
        if ((e.Key == Key.Enter || e.Key == Key.Return) && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            e.Handled = true;
            ViewModel?.Send();
            return;
        }
        base.OnKeyDown(e);
    }

    private void OnCopyId(object? sender, RoutedEventArgs e)
    {
        // Trims before the empty check, so a blank ID copies nothing and the link label stays
        // unchanged.
        var id = ReferenceText.Text?.Trim();
        if (string.IsNullOrEmpty(id))
            return;
        // The clipboard write is not awaited, so "Copied" shows before it completes.
        Clipboard?.SetTextAsync(id);
        CopyIdButton.Content = "Copied";
    }
}
