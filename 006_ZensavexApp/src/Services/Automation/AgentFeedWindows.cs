using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Zensavex.App.ViewModels;
using Zensavex.App.Views;
using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.App.Services.Automation;

/// <summary>
/// One feed window per step attempt, looked up before a new one opens — so a second request
/// for a still-open attempt brings that window forward instead of opening a second one over
/// the same run.
/// </summary>
public sealed class AgentFeedWindows
{
    /// <summary>
    /// Keyed by step attempt. An entry lives from the window's opening until its Closed event.
    /// </summary>
    private readonly Dictionary<StepKey, Window> _open = [];

    /// <summary>
    /// The window already open for <paramref name="key"/>, or null.
    /// </summary>
    internal Window? WindowOf(StepKey key) =>
        _open.GetValueOrDefault(key);

    /// <summary>The keys with an open window. Read-only view of the registry.</summary>
    public IReadOnlyCollection<StepKey> Open => _open.Keys;

    /// <summary>
    /// Shows the window for <paramref name="key"/> if one is open — un-minimised and activated
    /// — or opens a fresh one otherwise. Returns whether a new window was opened.
    /// </summary>
    /// <param name="key">The attempt whose window to resolve.</param>
    /// <param name="create">
    /// Run only on a miss: builds the feed to put into the new window. The window leaves the
    /// registry when it closes.
    /// </param>
    /// <param name="owner">
    /// Optional: the window to show the new one over. Omit it and the application's main
    /// window is used, if there is one.
    /// </param>
    public bool ShowOrActivate(StepKey key, Func<AgentFeedViewModel> create, Window? owner = null)
    {
        ArgumentNullException.ThrowIfNull(create);

        // A hit neither calls create nor changes the window's owner.
        if (_open.TryGetValue(key, out var existing))
        {
            if (existing.WindowState == WindowState.Minimized)
            {
                existing.WindowState = WindowState.Normal;
            }
            existing.Activate();
            return false;
        }

        var window = new AgentFeedWindow
        {
            DataContext = create(),
        };
        // Registered before Show, so a lookup made while the window is opening already finds it.
        _open[key] = window;
        // Removing the entry on close is what lets a later request for the same key open a new
        // window.
        window.Closed += (_, _) => _open.Remove(key);

        // When no owner is given and there is no desktop lifetime or main window, the window opens
        // without an owner.
        owner ??= (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (owner is not null)
        {
            window.Show(owner);
        }
        else
        {
            window.Show();
        }
        return true;
    }
}
