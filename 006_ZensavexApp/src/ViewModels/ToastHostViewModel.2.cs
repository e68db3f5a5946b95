using Avalonia.Threading;
using Zensavex.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Backs <see cref="IToastService"/>: one toast at a time, replacing rather than
/// queueing, auto-dismissing after <see cref="DefaultDuration"/>.
/// </summary>
public partial class ToastHostViewModel : ObservableObject, IToastService
{
    /// <summary>How long a toast stays up. Notifications should be glanceable, not sticky.</summary>
    internal static readonly TimeSpan DefaultDuration = TimeSpan.FromSeconds(4.2);

    /// <summary>
    /// Every state change runs through this, so Show may be called from any thread while the
    /// properties only change on the posted context.
    /// </summary>
    private readonly Action<Action> _post;
    private readonly Func<TimeSpan, Action, IDisposable> _schedule;
    private IDisposable? _pendingDismiss;
    private Action? _action;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAction))]
    private string? actionLabel;

    [ObservableProperty]
    private bool isOpen;

    [ObservableProperty]
    private string message = string.Empty;

    /// <summary>Production constructor: posts on the UI thread and counts down on a <see cref="DispatcherTimer"/>.</summary>
    public ToastHostViewModel() : this(post: a => Dispatcher.UIThread.Post(a), schedule: ScheduleOnDispatcher)
    {
    }

    /// <summary>
    /// Test seam: <paramref name="post"/> bounces work onto our context, <paramref name="schedule"/>
    /// re-arms the countdown. Unset, the host stays open until dismissed.
    /// </summary>
    internal ToastHostViewModel(Action<Action> post, Func<TimeSpan, Action, IDisposable>? schedule = null)
    {
        _post = post;
        // Without a scheduler, the handle is a do-nothing disposable, so Dismiss and a replacing
        // Show can dispose it like a real timer.
        _schedule = schedule ?? ((_, _) => NoopDisposable.Instance);
    }

    /// <summary>The live timer's handle: the countdown dies when we dispose it.</summary>
    internal static IDisposable ScheduleOnDispatcher(TimeSpan delay, Action tick)
    {
        var timer = new DispatcherTimer { Interval = delay };
        // The timer stops itself before the tick runs, so each schedule fires at most once and
        // never repeats every interval.
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            tick();
        };
        timer.Start();
        return new StopOnDispose(timer);
    }

    /// <summary>Whether the toast offers an action button.</summary>
    public bool HasAction => !string.IsNullOrEmpty(ActionLabel);

    /// <inheritdoc />
    public void Show(string message, string? actionLabel = null, Action? action = null, TimeSpan? duration = null)
        => _post(() =>
        {
            _pendingDismiss?.Dispose(); // a replacing message gets its own full clock
            _action = action;
            Message = message;
            ActionLabel = actionLabel;
            IsOpen = true;
            // Passing Dismiss means expiry clears the action too, so a late button press after
            // timeout runs nothing.
            _pendingDismiss = _schedule(duration ?? DefaultDuration, Dismiss);
        });

    [RelayCommand]
    private void InvokeAction()
    {
        // Read before Dismiss clears the field; the action then runs with the toast already
        // closed, so a Show from inside it stays open.
        var action = _action;
        Dismiss();
        action?.Invoke();
    }

    [RelayCommand]
    private void Dismiss()
    {
        // Cancels the countdown so a dismissed toast's timer cannot close a later one.
        _pendingDismiss?.Dispose();
        _pendingDismiss = null;
        _action = null;
        IsOpen = false;
    }

    // Disposing the handle stops the countdown.
    private sealed class StopOnDispose(DispatcherTimer timer) : IDisposable
    {
        /// <summary>
        /// A stopped DispatcherTimer never ticks, so disposing before expiry skips Dismiss
        /// entirely.
        /// </summary>
        public void Dispose() => timer.Stop();
    }

    private sealed class NoopDisposable : IDisposable
    {
        public static readonly NoopDisposable Instance = new();
        public void Dispose() { }
    }
}
