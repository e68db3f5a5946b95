using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Lucide.Avalonia;
using LiveMarkdown.Avalonia;
using Serilog;

namespace Zensavex.App.Services;

/// <summary>
/// Replaces LiveMarkdown's clipboard copy for code fences and drives the
/// toolbar button's "copied" state.
///
/// The handler claims the event, copies the raw fence text directly, and
/// owns the full confirmation state itself.
/// </summary>
public static class MarkdownCodeCopyHandler
{
    private const string CopyButtonName = "PART_CopyButton";
    internal const string CopiedClass = "copied";
    private static readonly object InstallGate = new();
    /// <summary>
    /// Null until the first Install; afterwards it holds the class-handler registration, so later
    /// calls do not register a second handler.
    /// </summary>
    private static IDisposable? subscription;

    /// <summary>
    /// Clipboard write for a code fence. The default goes through
    /// <see cref="TopLevel"/> to reach the clipboard.
    /// </summary>
    internal static Func<CodeBlock, string, Task> CopyAsync { get; set; } = DefaultCopyAsync;

    /// <summary>Test seam: how long the "copied" confirmation stays visible.</summary>
    internal static TimeSpan ConfirmationDuration { get; set; } = TimeSpan.FromSeconds(1.5);

    /// <summary>Test seam: delay before the confirmation clears.</summary>
    internal static Func<TimeSpan, Task> DelayAsync { get; set; } = Task.Delay;

    internal static void Install()
    {
        lock (InstallGate)
        {
            // Direct and Bubble together catch the event whether it is raised on the block itself
            // or routed up from the toolbar button.
            subscription ??= CodeBlock.CopyingToClipboardEvent.AddClassHandler<CodeBlock>(
                HandleCopying,
                RoutingStrategies.Direct | RoutingStrategies.Bubble);
        }
    }

    /// <summary>
    /// Async void because routed handlers must return void; every failure of the copy is caught
    /// below so nothing escapes to the dispatcher.
    /// </summary>
    private static async void HandleCopying(CodeBlock block, RoutedEventArgs e)
    {
        if (e.Handled)
        {
            return;
        }
        // Claimed before any await, so the default copy never runs, even when the text turns out
        // to be empty or the copy fails.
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
            // No check mark after a failed copy, so the confirmation only ever follows a clipboard
            // write that completed.
            return;
        }

        // The button is looked up after the copy finishes; a template without the named part still
        // copies, just with no confirmation.
        if (FindCopyButton(block) is { } button)
        {
            await ConfirmAsync(button);
        }
    }

    private static async Task DefaultCopyAsync(CodeBlock block, string text)
    {
        var clipboard = TopLevel.GetTopLevel(block)?.Clipboard
            ?? throw new InvalidOperationException("No clipboard is available on this top level.");
        await clipboard.SetTextAsync(text);
    }

    /// <summary>
    /// Swaps the copy icon for a check mark and restores both the content and
    /// the class once the confirmation window elapses.
    /// </summary>
    private static async Task ConfirmAsync(Button button)
    {
        // Ignore re-entrant clicks while a confirmation is already showing.
        if (button.Classes.Contains(CopiedClass))
        {
            return;
        }

        // Captured before the swap so the finally block can restore exactly what was shown, even
        // if the delay throws.
        var original = button.Content;
        button.Classes.Add(CopiedClass);
        button.Content = new LucideIcon { Kind = LucideIconKind.Check, Size = 13.5 };
        try
        {
            await DelayAsync(ConfirmationDuration);
        }
        finally
        {
            button.Content = original;
            button.Classes.Remove(CopiedClass);
        }
    }

    /// <summary>
    /// The fence toolbar's copy button, found by its template part name.
    /// </summary>
    private static Button? FindCopyButton(CodeBlock block) =>
        block.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.Name == CopyButtonName);
}
