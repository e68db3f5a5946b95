using System.CodeDom.Compiler;
using Avalonia.Threading;
using Zensavex.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The root ambient confirmation: a tone-neutral line that clears itself.
/// One toast at a time: a second <see cref="Show"/> while one is open replaces it and restarts the clock.
/// </summary>
public partial class ToastHostViewModel : ObservableObject, IToastService
{
    /// <summary>Says the line long enough that it is read, without making people wait.</summary>
    internal static readonly TimeSpan DefaultDuration = TimeSpan.FromSeconds(4.2);

    private readonly Action<Action> _post;
    private readonly Func<TimeSpan, Action, IDisposable> _schedule;
    private IDisposable? _pendingDismiss;
    private Action? _action;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAction))]
    private string? _actionLabel;

    [ObservableProperty] private bool _isOpen;

    /// <summary>Production wiring: toasts raise on the UI thread, the clock is the UI thread's own timer.</summary>
    public ToastHostViewModel()
        : this(action => Dispatcher.UIThread.Post(action), ScheduleOnDispatcher)
    {
    }

    /// <summary>Tests only: toasts raise synchronously and, without a schedule, never dismiss on their own.</summary>
    internal ToastHostViewModel(Action<Action> post, Func<TimeSpan, Action, IDisposable>? schedule = null)
    {
        _post = post;
        // With no schedule, every toast gets the shared no-op handle. Dispose stays callable, and
        // the toast stays open until dismissed.
        _schedule = schedule ?? (static (_, _) => NoopDisposable.Instance);
    }

    [ObservableProperty]
    private string _message = string.Empty;

    /// <summary>The chip is shown only when the toast carries an action.</summary>
    public bool HasAction => !string.IsNullOrEmpty(ActionLabel);

    /// <summary>
    /// Raises a confirmation. Safe from any thread: the post is where ownership of the view model hops onto
    /// the UI thread, so a caller on a background thread cannot race the dispatcher.
    /// </summary>
    public void Show(string message, string? actionLabel = null, Action? action = null, TimeSpan? duration = null)
    {
        _post(() =>
        {
            // Cancels the previous toast's clock first, so its tick cannot close this newer toast
            // early.
            _pendingDismiss?.Dispose();
            _action = action;
            Message = message;
            // Setting ActionLabel also raises HasAction, which shows or hides the chip.
            ActionLabel = actionLabel;
            IsOpen = true;
            // Dismiss is the tick, and it runs on the dispatcher thread.
            _pendingDismiss = _schedule(duration ?? DefaultDuration, Dismiss);
        });
    }

    [RelayCommand]
    private void InvokeAction()
    {
        // Captured before Dismiss, because Dismiss clears _action. The action then runs with the
        // toast already closed.
        var action = _action;
        Dismiss();
        action?.Invoke();
    }

    [RelayCommand]
    private void Dismiss()
    {
        _pendingDismiss?.Dispose();
        _pendingDismiss = null;
        _action = null;
        IsOpen = false;
    }

    /// <summary>Stops the wall clock when dismissed early, so a closed toast cannot close the next one.</summary>
    private sealed class StopOnDispose : IDisposable
    {
        private readonly DispatcherTimer _timer;

        public StopOnDispose(DispatcherTimer timer) => _timer = timer;

        public void Dispose() => _timer.Stop();
    }

    private sealed class NoopDisposable : IDisposable
    {
        public static readonly NoopDisposable Instance = new();

        public void Dispose()
        {
        }
    }

    internal static IDisposable ScheduleOnDispatcher(TimeSpan delay, Action tick)
    {
        var timer = new DispatcherTimer { Interval = delay };
        // Stopping inside the tick makes the timer fire once. A DispatcherTimer otherwise repeats
        // every Interval.
        timer.Tick += (_, _) => { timer.Stop(); tick(); };
        timer.Start();
        return new StopOnDispose(timer);
    }
}
