using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using LiveMarkdown.Avalonia;
using Lucide.Avalonia;
using Serilog;

namespace Zensavex.App.Services;

// Handles the toolkit's code copy button: CodeBlock raises CopyingToClipboardEvent, and this
// class handler puts the fence text on the clipboard and briefly shows a check mark on the button.
public static class MarkdownCodeCopyHandler
{
    private const string CopyButtonName = "PART_CopyButton";

    internal const string CopiedClass = "copied";

    private static readonly object InstallGate = new();
    private static IDisposable? subscription;

    internal static void Install()
    {
        lock (InstallGate)
        {
            // The null-coalescing assignment under the lock keeps a second call from adding a
            // second class handler, which would copy and flash twice per click.
            subscription ??= CodeBlock.CopyingToClipboardEvent.AddClassHandler<CodeBlock>(HandleCopying);
        }
    }

    /// <summary>
    /// Async void because it is an event handler; every await that can fault is inside try or has
    /// its own finally, so no exception escapes to the dispatcher.
    /// </summary>
    private static async void HandleCopying(CodeBlock block, RoutedEventArgs e)
    {
        if (e.Handled)
        {
            return;
        }
        // Marked handled before the first await so other handlers on the route see it at once; an
        // empty block still consumes the click.
        e.Handled = true;

        var text = block.Inlines.Text;
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        try
        {
            await CopyAsync(block, text);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Code fence copy failed");
            // A failed copy shows no check mark, so the confirmation only appears once the text is
            // on the clipboard.
            return;
        }

        var button = FindCopyButton(block);
        if (button != null)
        {
            await ConfirmAsync(button);
        }
    }

    // Swapped by tests; production copies through the clipboard of the block's top level.
    internal static Func<CodeBlock, string, Task> CopyAsync { get; set; } = DefaultCopyAsync;

    private static async Task DefaultCopyAsync(CodeBlock block, string text)
    {
        var clipboard = TopLevel.GetTopLevel(block)?.Clipboard
                        ?? throw new InvalidOperationException("No clipboard is available on this top level.");
        await clipboard.SetTextAsync(text);
    }

    internal static TimeSpan ConfirmationDuration { get; set; } = TimeSpan.FromSeconds(1.5);

    private static async Task ConfirmAsync(Button button)
    {
        // A repeat click inside the window falls through: flashing twice would stack, and the
        // second press already wrote the clipboard.
        if (button.Classes.Contains(CopiedClass))
        {
            return;
        }

        var original = button.Content;
        button.Classes.Add(CopiedClass);
        button.Content = new LucideIcon { Kind = LucideIconKind.Check, Size = 13.5 };
        try
        {
            await DelayAsync(ConfirmationDuration);
        }
        finally
        {
            // Restored in finally so a faulted delay never leaves the check icon or the copied
            // class on the button.
            button.Content = original;
            button.Classes.Remove(CopiedClass);
        }
    }

    internal static Func<TimeSpan, Task> DelayAsync { get; set; } = Task.Delay;

    private static Button? FindCopyButton(CodeBlock block)
    {
        // The button comes from the code block's template, so it is found by name among visual
        // descendants; null when the template has none.
        return block.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.Name == CopyButtonName);
    }
}
