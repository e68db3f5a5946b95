using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Zensavex.App.ViewModels;
using Zensavex.App.Views;
using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.App.Services.Automation;

/// <summary>
/// Owns the live agent feed windows, keyed by the step they are showing. Opening the same step
/// again brings the existing window forward instead of stacking a second copy of it.
/// </summary>
public sealed class AgentFeedWindows
{
    private readonly Dictionary<StepKey, Window> _open = new();

    public IReadOnlyCollection<StepKey> Open => _open.Keys;

    /// <summary>
    /// The window showing <paramref name="key"/>, for walking the live UI in a test. Internal so
    /// a test in the same assembly can find it without Avalonia's main loop.
    /// </summary>
    internal Window? WindowOf(StepKey key) => _open.GetValueOrDefault(key);

    /// <returns>True when a new window was opened; false when an existing one was brought forward.</returns>
    public bool ShowOrActivate(StepKey key, Func<AgentFeedViewModel> create, Window? owner = null)
    {
        ArgumentNullException.ThrowIfNull(create);

        // A second request for a step reuses its window: restored if it was minimized, then
        // activated, and the factory is not called.
        if (_open.TryGetValue(key, out var existing))
        {
            if (existing.WindowState == WindowState.Minimized)
            {
                existing.WindowState = WindowState.Normal;
            }

            existing.Activate();
            return false;
        }

        var window = new AgentFeedWindow { DataContext = create() };

        _open[key] = window;
        // Removing on close frees the key, so the next request for that step opens a new window.
        window.Closed += (_, _) => _open.Remove(key);

        // With no owner given, the desktop main window is used; without one the window is shown
        // unowned.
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
