using System;
using System.Threading;
using System.Windows.Input;
using Avalonia.Interactivity;
using Zensavex.Application.Services;
using LiveMarkdown.Avalonia;

namespace Zensavex.App.Services;

/// <summary>
/// Supplies the <see cref="IFilesystemOpener"/> used to open Markdown links.
/// The opener is resolved through this static factory on every click.
/// </summary>
public static class MarkdownLinkHandler
{
    /// <summary>
    /// Resolved on every click rather than cached, so a null service container or a swapped test
    /// factory is picked up each time.
    /// </summary>
    internal static Func<IFilesystemOpener?> OpenerFactory { get; set; } =
        () => Program.Services?.GetService(typeof(IFilesystemOpener)) as IFilesystemOpener;

    /// <summary>
    /// The click handler assigned to every Markdown viewer. Marks the click as
    /// handled and hands the link to the opener; failures are swallowed.
    /// </summary>
    public static ICommand OpenCommand { get; } = new OpenLinkCommand();

    private sealed class OpenLinkCommand : ICommand
    {
        public event EventHandler? CanExecuteChanged
        {
            // CanExecute depends only on its argument, so there is never a change to announce and
            // subscriptions are dropped.
            add { }
            remove { }
        }

        public bool CanExecute(object? parameter)
            => parameter is LinkClickedEventArgs { HRef: not null };

        /// <summary>
        /// Async void because ICommand.Execute returns void; both catch blocks keep any opener
        /// failure from escaping.
        /// </summary>
        public async void Execute(object? parameter)
        {
            if (parameter is not LinkClickedEventArgs { HRef: { } href } args)
            {
                return;
            }

            // Marked handled even when no opener is available, so the viewer's own link handling
            // is suppressed regardless.
            args.Handled = true;
            var opener = OpenerFactory();
            if (opener == null)
            {
                return;
            }

            try
            {
                await opener.OpenUrlAsync(href.ToString(), CancellationToken.None);
            }
            catch (ArgumentException)
            {
                // A link the opener rejects must not crash the click handler.
            }
            catch (Exception)
            {
            }
        }
    }
}
