/*
 * Turns keyboard, drag-and-drop and clipboard input in a window into actions on its view model.
 * The constructor hooks drag handlers on the window and the paste and key handlers on the prompt
 * box. Drops and pastes both go through DropPayload, which pulls out local file paths or picks
 * between bitmap and text. Bitmaps are encoded into a memory stream and handed to the view model.
 * The view model is cached in _vm whenever DataContext changes, which also wires RequestClose and
 * attachment-change tracking. Chip menus are found by walking the visual tree for buttons whose
 * flyout is open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Zensavex.App.ViewModels;
using Serilog;

namespace Zensavex.App.Views;

/// <summary>
/// Code-behind for the create-workspace dialog: maps the platform keyboard
/// convention for the create shortcut, routes dropped and pasted files and
/// images into attachments, and keeps keyboard focus in the right field
/// (custom command box instead of the prompt when an empty custom command
/// is shown).
/// </summary>
public partial class CreateWorkspaceDialog : Window
{
    /// <summary>
    /// True only while ForwardTextPaste calls PromptBox.Paste, so the pasting event that call
    /// raises is let through by OnPromptPasting instead of being rerouted into RoutePasteAsync
    /// again.
    /// </summary>
    private bool _forwardingTextPaste;
    /// <summary>
    /// Holds the view model whose Attachments event is subscribed, so the next DataContext change
    /// can unsubscribe that same instance.
    /// </summary>
    private CreateWorkspaceDialogViewModel? _vm;

    public CreateWorkspaceDialog()
    {
        InitializeComponent();

        AddHandler(DragDrop.DragEnterEvent, OnAttachmentDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DragOverEvent, OnAttachmentDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, OnAttachmentDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        PromptBox.AddHandler(TextBox.PastingFromClipboardEvent, OnPromptPasting, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Tunnel routing runs this before the TextBox's own key handling, so marking the shortcut
        // handled stops Return from inserting a newline.
        PromptBox.AddHandler(InputElement.KeyDownEvent, OnPromptKeyDown, RoutingStrategies.Tunnel);
        Opened += OnOpened;
    }

    private void OnOpened(object? sender, EventArgs e)
    {
        if (_vm is null)
        {
            return;
        }

        // A custom command that is shown but still blank takes focus first; in every other case
        // the prompt gets it.
        if (_vm.IsCustom && string.IsNullOrWhiteSpace(_vm.CustomCommand))
        {
            CustomCommandBox.Focus();
            return;
        }

        PromptBox.Focus();
        // Puts the caret after any existing prompt text so typing appends; a null Text gives index
        // 0.
        PromptBox.CaretIndex = PromptBox.Text?.Length ?? 0;
    }

    // PromptBox handlers -------------------------------------------------

    /// <summary>
    /// The create shortcut is Return with exactly the platform's command
    /// modifiers (Command on macOS, Control elsewhere).
    /// </summary>
    internal static bool IsCreateShortcut(Key key, KeyModifiers modifiers, KeyModifiers commandModifiers)
        => key == Key.Enter && modifiers == commandModifiers;

    private void OnPromptKeyDown(object? sender, KeyEventArgs e)
    {
        // Multi-line prompt: plain Return/Shift+Return keep their newline
        // behavior; Command/Control+Return is the create shortcut. Control is
        // used while no platform settings are available.
        var commandModifiers = Avalonia.Application.Current?.PlatformSettings?.HotkeyConfiguration.CommandModifiers
            ?? KeyModifiers.Control;
        // Modifiers must match exactly: on Windows, Control+Shift+Return compares Control|Shift
        // with Control, fails, and falls through as an ordinary key.
        if (!IsCreateShortcut(e.Key, e.KeyModifiers, commandModifiers))
        {
            return;
        }

        // Handled even when nothing can be created, so the shortcut never leaks a newline into the
        // prompt.
        e.Handled = true;

        var vm = _vm;
        if (vm is null || !vm.CanCreate)
        {
            return;
        }

        if (vm.CreateCommand.CanExecute(null))
        {
            vm.CreateCommand.Execute(null);
        }
    }

    // Attachment handling --------------------------------------------------

    private void OnAttachmentDragOver(object? sender, DragEventArgs e)
    {
        // Copy is offered only for file or bitmap payloads while no cloud create is running;
        // otherwise None shows the no-drop cursor.
        e.DragEffects = AcceptsAttachmentDrop(e.DataTransfer)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnAttachmentDrop(object? sender, DragEventArgs e)
    {
        if (DataContext is not CreateWorkspaceDialogViewModel vm || vm.IsCreatingCloud)
        {
            return;
        }

        var paths = DropPayload.ExtractLocalPaths(e.DataTransfer);
        // When a payload carries both, file paths win over a bitmap.
        if (paths.Count > 0)
        {
            vm.AddAttachments(paths);
            e.Handled = true;
            return;
        }

        if (e.DataTransfer?.Contains(Avalonia.Input.DataFormat.Bitmap) == true &&
            e.DataTransfer.TryGetBitmap() is { } bitmap)
        {
            e.Handled = true;
            // Not awaited; AttachBitmapAsync catches and reports its own exceptions, so they are
            // not lost on the discarded task.
            _ = AttachBitmapAsync(vm, bitmap);
        }
    }

    private bool AcceptsAttachmentDrop(IDataTransfer? data)
        => data is not null &&
           (data.Contains(Avalonia.Input.DataFormat.File) ||
            data.Contains(Avalonia.Input.DataFormat.Bitmap)) &&
           DataContext is CreateWorkspaceDialogViewModel { IsCreatingCloud: false };

    private void OnPromptPasting(object? sender, RoutedEventArgs e)
    {
        if (_forwardingTextPaste || e.Handled)
        {
            return;
        }

        if (DataContext is not CreateWorkspaceDialogViewModel vm || vm.IsCreatingCloud)
        {
            return;
        }

        // Marked handled before the async read starts, so the box's default paste does not run;
        // text is pasted later through ForwardTextPaste.
        e.Handled = true;
        _ = RoutePasteAsync(vm);
    }

    /// <summary>
    /// Copied files (and pasted screenshots) attach; copied text forwards to the
    /// prompt box's own paste handling. Anything unreadable leaves the
    /// prompt untouched.
    /// </summary>
    private async Task RoutePasteAsync(CreateWorkspaceDialogViewModel vm)
    {
        var clipboard = Clipboard;
        if (clipboard is null)
        {
            // With no clipboard available, falls back to the box's ordinary paste.
            ForwardTextPaste();
            return;
        }

        var files = (IReadOnlyList<string>)Array.Empty<string>();
        string? text = null;
        Avalonia.Media.Imaging.Bitmap? bitmap = null;

        try
        {
            // The clipboard data is disposed when the try block ends, so files, text and the
            // bitmap are all read inside it.
            using var data = await clipboard.TryGetDataAsync();
            if (data is not null)
            {
                files = DropPayload.LocalPathsOf(await data.TryGetFilesAsync());
                if (files.Count == 0)
                {
                    // Text is read only when no files were found.
                    text = await data.TryGetTextAsync();
                    // This pass uses whether a bitmap format is advertised, only to decide whether
                    // to fetch it. The final pass below uses whether a bitmap was actually
                    // obtained, so an advertised bitmap that fails to load counts as absent.
                    var kind = DropPayload.ClassifyPaste(
                        files.Count,
                        data.Contains(Avalonia.Input.DataFormat.Bitmap),
                        text);
                    if (kind == DropPayload.PasteRoute.AttachBitmap)
                    {
                        bitmap = await data.TryGetBitmapAsync();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not read the clipboard for the create-workspace prompt");
            // Returns without pasting, leaving the prompt unchanged.
            vm.AttachmentError = "Couldn't read the clipboard.";
            return;
        }

        // A successful read clears any earlier attachment error.
        vm.AttachmentError = null;

        // Routes not listed here do nothing.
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
        _forwardingTextPaste = true;
        try
        {
            PromptBox.Paste();
        }
        finally
        {
            // Reset in finally so a throwing Paste cannot leave later pastes bypassing the
            // routing.
            _forwardingTextPaste = false;
        }
    }

    private static async Task AttachBitmapAsync(CreateWorkspaceDialogViewModel vm, Avalonia.Media.Imaging.Bitmap bitmap)
    {
        try
        {
            // Disposes the bitmap once it is encoded.
            using (bitmap)
            {
                var stream = new MemoryStream();
                bitmap.Save(stream);
                // Rewound so the view model reads the encoded image from its start rather than
                // from the end that Save left it at.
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

    // Wiring ----------------------------------------------------------------

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        if (_vm is not null)
        {
            // Detaches from the old view model so it gets no duplicate handler and the window
            // holds no reference to it.
            _vm.Attachments.CollectionChanged -= OnAttachmentsChanged;
        }

        _vm = DataContext as CreateWorkspaceDialogViewModel;
        if (_vm is not null)
        {
            // The view model closes the window through this callback, passing its confirmed flag
            // as the dialog result.
            _vm.RequestClose = confirmed => Close(confirmed);
            _vm.Attachments.CollectionChanged += OnAttachmentsChanged;
        }
    }

    private void OnAttachmentsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // The strip expanding and collapsing shifts the head layout; a typist
        // who keeps typing after removing the last chip should not lose focus.
        if (_vm is { HasAttachments: false } && IsVisible)
        {
            PromptBox.Focus();
        }
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        if (DataContext is CreateWorkspaceDialogViewModel vm)
        {
            vm.NotifyClosing();
        }
    }

    // Install-command copy -------------------------------------------------

    private async void OnCopyInstallCommand(object? sender, RoutedEventArgs e)
    {
        // The text to copy comes from the button's Tag; a button without a string Tag is ignored.
        if (sender is not Button { Tag: string command })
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
    /// Chip menu rows: picking an action applies it and reopens the chip's
    /// menu, while picking a plain choice dismisses the whole stack.
    /// </summary>
    private void OnMenuRowClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button row)
        {
            return;
        }

        // Looked up before the command runs, since running it may close the open flyout and the
        // chip could then no longer be found.
        var chip = OpenChip();
        var command = row.Command;
        var isAction = (row.DataContext as ChipMenuRow)?.IsAction == true;

        if (command is not null && command.CanExecute(row.CommandParameter))
        {
            command.Execute(row.CommandParameter);
            e.Handled = true;
        }

        if (isAction)
        {
            if (chip is not null)
            {
                // Posted at Background priority so the reopen happens after the click and any
                // flyout closing it caused have been processed. The check skips a flyout that is
                // already open or a chip that is no longer visible.
                Avalonia.Threading.Dispatcher.UIThread.Post(
                    () =>
                    {
                        var flyout = chip.Flyout;
                        if (flyout is not null && !flyout.IsOpen && chip.IsEffectivelyVisible)
                        {
                            flyout.ShowAt(chip);
                        }
                    },
                    Avalonia.Threading.DispatcherPriority.Background);
            }
        }
        else
        {
            CloseChipMenus();
        }
    }

    /// <summary>
    /// Returns the first button in the visual tree whose flyout is open, or null when none is.
    /// </summary>
    private Button? OpenChip() => this.GetVisualDescendants()
        .OfType<Button>()
        .FirstOrDefault(button => button.Flyout?.IsOpen == true);

    private void CloseChipMenus()
    {
        // Hides every open flyout it finds, not just the first, so the whole menu stack closes.
        foreach (var button in this.GetVisualDescendants().OfType<Button>())
        {
            if (button.Flyout is { IsOpen: true } flyout)
            {
                flyout.Hide();
            }
        }
    }
}
