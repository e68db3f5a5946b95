/*
 * Code-behind for a dialog that routes pasted and dropped content into either prompt attachments
 * or plain text. Drag events from the whole window and paste events from the prompt box resolve
 * files first, then a bitmap, then text, and hand the results to the view model. The view model is
 * cached when the data context changes; that hook wires its close callback and watches its
 * attachment list. A key chord triggers creation, and closing is blocked while a confirmation is
 * showing. Chip menu rows run their command and then either reopen or close the open flyout.
 */
using Avalonia.Controls;
using Zensavex.App.ViewModels;
using Zensavex.Domain;
using LiveMarkdown.Avalonia;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Serilog;
using System.Collections.Specialized;

namespace Zensavex.App.Views;

/// <summary>
/// The create-workspace modal: a prompt with attachment and permission chips, an optional
/// folder scan, and a confirmation step that keeps the typed prompt.
/// </summary>
public partial class CreateWorkspaceDialog : Window
{
    // A programmatic Paste() into the prompt raises the pasting event again; the flag lets
    // that re-entry fall through so the text is not routed twice.
    private bool _forwardingTextPaste;

    /// <summary>
    /// Cached view model, replaced in OnDataContextChanged so the old instance's CollectionChanged
    /// handler can be removed; the drag and paste handlers read DataContext directly instead.
    /// </summary>
    private CreateWorkspaceDialogViewModel? _vm;

    public CreateWorkspaceDialog()
    {
        InitializeComponent();
        // Direct plus Bubble lets drags over any child control reach these window-level handlers.
        AddHandler(DragDrop.DragEnterEvent, OnAttachmentDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DragOverEvent, OnAttachmentDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, OnAttachmentDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        PromptBox.AddHandler(TextBox.PastingFromClipboardEvent, OnPromptPasting, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Tunnel routing runs this before the TextBox's own key handling, so marking the event
        // handled keeps the TextBox from acting on the chord.
        PromptBox.AddHandler(KeyDownEvent, OnPromptKeyDown, RoutingStrategies.Tunnel);

        Opened += OnOpened;
    }

    private void OnOpened(object? sender, EventArgs e)
    {
        if (_vm is null)
        {
            return;
        }

        // With custom mode and a blank command, the command must be typed first, so it gets focus;
        // otherwise the caret goes to the end of any prefilled prompt, e.g. 7 for "fix bug".
        if (_vm.IsCustom && string.IsNullOrWhiteSpace(_vm.CustomCommand))
        {
            CustomCommandBox.Focus();
        }
        else
        {
            PromptBox.Focus();
            PromptBox.CaretIndex = PromptBox.Text?.Length ?? 0;
        }
    }

    /// <summary>
    /// Modifiers must match exactly: with Control as the command modifier, Ctrl+Enter matches, but
    /// plain Enter or Ctrl+Shift+Enter does not.
    /// </summary>
    internal static bool IsCreateShortcut(Key key, KeyModifiers modifiers, KeyModifiers commandModifiers)
        => key == Key.Enter && modifiers == commandModifiers;

    private void OnPromptKeyDown(object? sender, KeyEventArgs e)
    {
        // Control is the fallback when there is no application or platform settings.
        var shortcutModifiers = Avalonia.Application.Current?.PlatformSettings?.HotkeyConfiguration.CommandModifiers
            ?? KeyModifiers.Control;
        if (!IsCreateShortcut(e.Key, e.KeyModifiers, shortcutModifiers))
        {
            return;
        }

        // Handled is set before the create checks, so a matching chord is consumed even when
        // creation cannot run.
        e.Handled = true;
        var vm = _vm;
        if (vm is not null && vm.CanCreate && vm.CreateCommand.CanExecute(null))
        {
            vm.CreateCommand.Execute(null);
        }
    }

    private void OnAttachmentDragOver(object? sender, DragEventArgs e)
    {
        // Copy tells the drag source the drop is accepted; None shows a refusal.
        e.DragEffects = AcceptsAttachmentDrop(e.DataTransfer) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnAttachmentDrop(object? sender, DragEventArgs e)
    {
        var vm = DataContext as CreateWorkspaceDialogViewModel;
        if (vm is null || vm.IsCreatingCloud)
        {
            return;
        }
        // File paths take priority; a bitmap is only considered when no local path came through.
        var paths = DropPayload.ExtractLocalPaths(e.DataTransfer);
        if (paths.Count > 0)
        {
            vm.AddAttachments(paths);
            e.Handled = true;
            return;
        }
        // No file payload: an image dragged out of an app may offer a bitmap instead, so fall back to it.
        if (e.DataTransfer?.Contains(DataFormat.Bitmap) == true)
        {
            // The bitmap's ownership passes to AttachBitmapAsync, which disposes it.
            var bitmap = e.DataTransfer.TryGetBitmap();
            if (bitmap is not null)
            {
                e.Handled = true;
                // fire-and-forget: AttachBitmapAsync reports its own failures
                _ = AttachBitmapAsync(vm, bitmap);
            }
        }
    }

    /// <summary>
    /// Whether the drag carries anything the prompt can take as an attachment — a dragged file OR a
    /// bitmap — while no cloud workspace is being created.
    /// </summary>
    private bool AcceptsAttachmentDrop(IDataTransfer? data)
    {
        if (data is null)
        {
            return false;
        }
        return (data.Contains(DataFormat.File) || data.Contains(DataFormat.Bitmap))
            && DataContext is CreateWorkspaceDialogViewModel dialog
            && !dialog.IsCreatingCloud;
    }

    // Paste inspects the clipboard first so copied files and images reach the attachment
    // strip; plain text is forwarded to the prompt.
    private void OnPromptPasting(object? sender, RoutedEventArgs e)
    {
        // The flag lets the forwarded Paste() reach the TextBox's default handling instead of
        // looping back here.
        if (_forwardingTextPaste || e.Handled)
        {
            return;
        }
        var vm = DataContext as CreateWorkspaceDialogViewModel;
        if (vm is null || vm.IsCreatingCloud)
        {
            return;
        }

        // Marked handled synchronously so the TextBox does not paste on its own while the
        // clipboard is read asynchronously.
        e.Handled = true;
        _ = RoutePasteAsync(vm);
    }

    private async Task RoutePasteAsync(CreateWorkspaceDialogViewModel vm)
    {
        // Without a clipboard there is nothing to inspect, so the paste falls back to plain text.
        var clipboard = Clipboard;
        if (clipboard is null)
        {
            ForwardTextPaste();
            return;
        }

        IReadOnlyList<string> files = Array.Empty<string>();
        string? text = null;
        Bitmap? bitmap = null;
        try
        {
            // The clipboard data is disposed when the try block ends, after every read from it has
            // completed.
            using var data = await clipboard.TryGetDataAsync();
            if (data is not null)
            {
                files = DropPayload.LocalPathsOf(await data.TryGetFilesAsync());

                if (files.Count == 0)
                {
                    text = await data.TryGetTextAsync();
                    // Classifying with zero files here means the bitmap is decoded only when that
                    // route would pick it.
                    if (DropPayload.ClassifyPaste(0, data.Contains(DataFormat.Bitmap), text) == DropPayload.PasteRoute.AttachBitmap)
                    {
                        bitmap = await data.TryGetBitmapAsync();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // On a read failure the paste is dropped entirely; only the error message is shown.
            Log.Warning(ex, "Could not read the clipboard for the create-workspace prompt");
            vm.AttachmentError = "Couldn't read the clipboard.";
            return;
        }

        // A successful read clears any earlier attachment error before routing.
        vm.AttachmentError = null;
        // Classification is repeated with the actual results, so a bitmap read that returned null
        // no longer counts as a bitmap; two files, for example, route to AttachFiles.
        switch (DropPayload.ClassifyPaste(files.Count, bitmap is not null, text))
        {
            case DropPayload.PasteRoute.AttachFiles:
                vm.AddAttachments(files);
                break;

            case DropPayload.PasteRoute.AttachBitmap:
                await AttachBitmapAsync(vm, bitmap!);
                break;

            case DropPayload.PasteRoute.ForwardText:
                ForwardTextPaste();
                break;
        }
    }

    private void ForwardTextPaste()
    {
        // The flag is cleared in finally so a throwing Paste() cannot leave later pastes bypassing
        // the routing.
        _forwardingTextPaste = true;
        try
        {
            PromptBox.Paste();
        }
        finally
        {
            _forwardingTextPaste = false;
        }
    }

    private static async Task AttachBitmapAsync(CreateWorkspaceDialogViewModel vm, Bitmap bitmap)
    {
        try
        {
            // Disposing the bitmap after encoding releases it whether or not attaching succeeds.
            using (bitmap)
            {
                var stream = new MemoryStream();
                bitmap.Save(stream);
                // Rewinding is needed because Save leaves the position at the end of the written
                // data.
                stream.Position = 0;
                await vm.AttachPastedImageAsync(stream);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not attach the pasted image");
            vm.AttachmentError = "Couldn't read the pasted image.";
        }
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        // Unhooking the previous view model prevents duplicate handlers when the data context
        // changes again.
        if (_vm is not null)
        {
            _vm.Attachments.CollectionChanged -= OnAttachmentsChanged;
        }

        _vm = DataContext as CreateWorkspaceDialogViewModel;
        if (_vm is not null)
        {
            // The confirmed flag becomes the dialog result passed to Close.
            _vm.RequestClose = confirmed => Close(confirmed);
            _vm.Attachments.CollectionChanged += OnAttachmentsChanged;
        }
    }

    private void OnAttachmentsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Removing the last attachment reshapes the composer, so focus returns to the prompt.
        if (_vm is { HasAttachments: false } && IsVisible)
        {
            PromptBox.Focus();
        }
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Only the WindowClosing reason is blocked during confirmation; owner-window closing and
        // shutdown still proceed.
        if (DataContext is CreateWorkspaceDialogViewModel { IsConfirming: true }
            && e.CloseReason == WindowCloseReason.WindowClosing)
        {
            e.Cancel = true;
            return;
        }

        // NotifyClosing runs only when the close was not cancelled above.
        base.OnClosing(e);
        (DataContext as CreateWorkspaceDialogViewModel)?.NotifyClosing();
    }

    private async void OnCopyInstallCommand(object? sender, RoutedEventArgs e)
    {
        // Each copy button carries its install command text as its DataContext.
        if (sender is not Button { DataContext: string command })
        {
            return;
        }
        var clipboard = Clipboard;
        if (clipboard is null)
        {
            return;
        }
        await clipboard.SetTextAsync(command);
    }

    /// <summary>
    /// A chip-menu row, clicked: it runs its command. An action row reopens its chip's menu once
    /// the click has settled; any other row closes the menus.
    /// </summary>
    private void OnMenuRowClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button button)
        {
            return;
        }
        // The open chip is captured before the command runs, because running it may change which
        // flyout is open.
        var chip = OpenChip();
        var isAction = button.DataContext is ChipMenuRow { IsAction: true };
        if (button.Command is { } command && command.CanExecute(button.CommandParameter))
        {
            command.Execute(button.CommandParameter);
            e.Handled = true;
        }
        if (isAction)
        {
            if (chip is not null)
            {
                // Background priority defers the reopen until the click has finished closing the
                // flyout; the checks skip chips that reopened on their own or were hidden.
                Dispatcher.UIThread.Post(() =>
                {
                    var flyout = chip.Flyout;
                    if (flyout is not null && !flyout.IsOpen && chip.IsEffectivelyVisible)
                    {
                        flyout.ShowAt(chip);
                    }
                }, DispatcherPriority.Background);
            }
            return;
        }
        CloseChipMenus();
    }

    /// <summary>
    /// Scans the whole visual tree and returns the first button whose flyout is open.
    /// </summary>
    private Button? OpenChip()
        => this.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.Flyout?.IsOpen == true);

    private void CloseChipMenus()
    {
        foreach (var chip in this.GetVisualDescendants().OfType<Button>())
        {
            if (chip.Flyout is { IsOpen: true } flyout)
            {
                flyout.Hide();
            }
        }
    }
}
