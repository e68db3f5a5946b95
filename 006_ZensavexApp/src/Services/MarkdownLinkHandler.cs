using System;
using System.Windows.Input;
using Zensavex.Application.Services;
using LiveMarkdown.Avalonia;

namespace Zensavex.App.Services;

// MarkdownScrollViewer raises LinkClickedEvent for link clicks. The AXAML binds it to
// OpenCommand, which opens the link through IFilesystemOpener.
public static class MarkdownLinkHandler
{
    // Late-bound for non-Program callers & tests.
    internal static Func<IFilesystemOpener?> OpenerFactory { get; set; } =
        () => Program.Services?.GetService(typeof(IFilesystemOpener)) as IFilesystemOpener;

    public static ICommand OpenCommand { get; } = new OpenLinkCommand();

    private sealed class OpenLinkCommand : ICommand
    {
        // Nothing ever raises this, so the accessors are empty.
        public event EventHandler? CanExecuteChanged
        {
            add { }
            remove { }
        }

        // Never auto-activate on a null href or a bad payload.
        public bool CanExecute(object? parameter) =>
            parameter is LinkClickedEventArgs { HRef: not null };

        public async void Execute(object? parameter)
        {
            if (parameter is not LinkClickedEventArgs { HRef: { } hRef } args)
            {
                return;
            }

            // Stop the bubble regardless of whether the open proceeds.
            args.Handled = true;

            var opener = OpenerFactory();
            if (opener is null)
            {
                return;
            }

            try
            {
                // Async void command: both catches keep any open failure from reaching the
                // dispatcher.
                await opener.OpenUrlAsync(hRef.ToString());
            }
            catch (ArgumentException)
            {
                // An unopenable href is skipped without a prompt.
            }
            catch (Exception)
            {
                // Any other failure to open is skipped without a prompt.
            }
        }
    }
}
