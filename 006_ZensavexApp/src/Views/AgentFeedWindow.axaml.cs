using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

/// <summary>
/// The floating Agent feed window — harness-neutral. It shows the agent's
/// working transcript (what it does and decides), a header with the harness,
/// its stage, state and elapsed time, and a footer where a pending question
/// is answered: by a picked option, a typed reply, or a Zensavex terminal.
///
/// <para><b>Auto-scroll.</b> While <c>IsFollowing</c> the scroller is pinned to
/// the bottom whenever the transcript changes. The window watches its scroll
/// offset and clears the flag the moment the user scrolls up; scrolling back to
/// the bottom (or the "jump to latest" pill) resumes it. This tracks truth — not
/// a listener count, which arrives arbitrarily late.</para>
/// <para>This file owns no rendering of its own — it only hosts the list and
/// drives the clock.</para>
/// </summary>
public partial class AgentFeedWindow : Window
{
    /// <summary>
    /// How far from the bottom still counts as "at the bottom" — a little slack
    /// so a half-pixel of rendering error does not switch following off.
    /// </summary>
    public const double FollowSlack = 24;

    private readonly DispatcherTimer _tick = new()
    {
        // A whole second, not a frame: the header shows elapsed time to the
        // second.
        Interval = TimeSpan.FromSeconds(1),
    };
    private ScrollViewer? _scroller;
    private AgentFeedViewModel? _vm;
    private bool _scrollingToEnd;

    /// <summary>
    /// Creates the window. Everything that depends on the DataContext or on the
    /// template having been applied waits for <see cref="OnOpened"/>.
    /// </summary>
    public AgentFeedWindow()
    {
        InitializeComponent();
        Opened += OnOpened;
        Closed += OnClosed;
        _tick.Tick += (_, _) => _vm?.Tick();
    }

    /// <summary>
    /// On open: subscribe to the scroll request, start the clock, find the inner
    /// scroller, then let the view-model open its feed.
    /// </summary>
    private async void OnOpened(object? sender, EventArgs e)
    {
        // Without an AgentFeedViewModel nothing is subscribed and the clock never starts; the
        // window stays inert.
        _vm = DataContext as AgentFeedViewModel;
        if (_vm is null)
        {
            return;
        }

        _vm.ScrollToEndRequested += OnScrollToEndRequested;
        // The clock starts before OpenAsync so elapsed time keeps ticking while the feed opens.
        _tick.Start();
        // The scroller may not exist yet if the list's template has not been applied;
        // OnScrollToEndRequested retries.
        AttachScroller();
        try
        {
            // A failure here still leaves a usable window, so it is
            // swallowed rather than thrown into the Opened handler.
            await _vm.OpenAsync();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Stops the clock, detaches from the scroller, and closes the view.</summary>
    private void OnClosed(object? sender, EventArgs e)
    {
        _tick.Stop();
        if (_scroller is not null)
        {
            // Removing the handlers here matters because the view-model's event would otherwise
            // keep a reference to this closed window.
            _scroller.ScrollChanged -= OnScrollChanged;
        }

        if (_vm is not null)
        {
            _vm.ScrollToEndRequested -= OnScrollToEndRequested;
            _vm.Close();
        }
    }

    /// <summary>Finds the <see cref="ScrollViewer"/> inside the item list, once.</summary>
    private void AttachScroller()
    {
        // Attaching once keeps OnScrollChanged from being subscribed twice when this is retried.
        if (_scroller is not null)
        {
            return;
        }

        // This is the first ScrollViewer in the list's visual tree; it is null until the template
        // is applied.
        _scroller = AgentFeedList.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
        if (_scroller is not null)
        {
            _scroller.ScrollChanged += OnScrollChanged;
        }
    }

    /// <summary>
    /// Updates <see cref="AgentFeedViewModel.IsFollowing"/> from the scroll position.
    /// An offset change that Zensavex itself caused (a programmatic scroll to the end)
    /// does not count — only one the user made. Suppressing our own is what lets
    /// "at the bottom" stay true as the transcript grows.
    /// </summary>
    private void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (_vm is null || _scroller is null || _scrollingToEnd)
        {
            return;
        }

        // Offset plus viewport height is where the view's bottom edge sits in the content. With
        // Extent 1000, Viewport 400 and Offset 580 this gives 980, which is at least 1000 − 24 =
        // 976, so following stays on.
        var distanceFromBottom = _scroller.Offset.Y + _scroller.Viewport.Height;
        _vm.IsFollowing = distanceFromBottom >= _scroller.Extent.Height - FollowSlack;
    }

    /// <summary>
    /// Handles <see cref="AgentFeedViewModel.ScrollToEndRequested"/>. The handler
    /// does nothing but scroll; it is never the thing that decides to stop. Posted
    /// at background priority so layout has settled and <c>Extent</c> is the new
    /// one — scrolling before that “catches the next paint” instead of the bottom.
    /// </summary>
    private void OnScrollToEndRequested(object? sender, EventArgs e)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Retried here because at open the list may not have had its template applied.
            AttachScroller();
            if (_scroller is null)
            {
                return;
            }

            // Any ScrollChanged raised while ScrollToEnd runs sees this flag and is ignored, so
            // the programmatic scroll never changes IsFollowing.
            _scrollingToEnd = true;
            try
            {
                _scroller.ScrollToEnd();
            }
            finally
            {
                // Cleared in finally so a throwing scroll cannot leave user scrolls ignored
                // forever.
                _scrollingToEnd = false;
            }
        }, DispatcherPriority.Background);
    }
}
