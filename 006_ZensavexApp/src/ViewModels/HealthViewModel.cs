/*
 * Runs an optional work/break cycle: settings are read through a service scope, and a
 * caller-driven clock decides when each phase ends. ApplySettingsAsync loads the durations and
 * starts, retimes or stops the cycle. Tick is then called repeatedly with the current UTC time and
 * recomputes Remaining from the stored phase end. When a work phase runs out, Tick starts a break.
 * When a break runs out, or SkipBreak is used, a new work phase starts. Every phase change goes
 * through Arm, and leaving a rest raises BreakEnded once.
 */
using System;
using System.Threading.Tasks;
using Zensavex.App.Services;
using Zensavex.Application.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

public partial class HealthViewModel : ObservableObject
{
    /// <summary>
    /// When null, no settings are read, so ApplySettingsAsync always stops the timer, and break
    /// notifications are never shown.
    /// </summary>
    private readonly IServiceScopeFactory? _scopeFactory;
    private readonly HealthTipPicker _tips;
    /// <summary>
    /// Start, end and length of the current phase; Remaining is always derived from the end time,
    /// never counted down.
    /// </summary>
    private DateTime _phaseStartedUtc;
    private DateTime _phaseEndsUtc;
    private TimeSpan _phaseDuration;
    /// <summary>
    /// The time of the last Tick or settings load; default means no tick yet, so the first gap
    /// counts as zero.
    /// </summary>
    private DateTime _lastTickUtc;
    /// <summary>
    /// When a due break was first held back by an open modal; Arm and Stop clear it.
    /// </summary>
    private DateTime? _breakDueSinceUtc;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBreakActive))]
    private HealthPhase phase = HealthPhase.Off;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CountdownText))]
    private TimeSpan remaining = TimeSpan.Zero;

    [ObservableProperty]
    private string tip = string.Empty;

    [ObservableProperty]
    private bool canSkip;

    /// <summary>
    /// With no scope factory, health stays disabled, because ApplySettingsAsync keeps enabled at
    /// false and stops.
    /// </summary>
    public HealthViewModel()
        : this(scopeFactory: null, new HealthTipPicker())
    {
    }

    public HealthViewModel(IServiceScopeFactory? scopeFactory)
        : this(scopeFactory, new HealthTipPicker())
    {
    }

    internal HealthViewModel(IServiceScopeFactory? scopeFactory, HealthTipPicker tips)
    {
        _scopeFactory = scopeFactory;
        _tips = tips;
    }

    internal static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(1);
    internal static readonly TimeSpan SkipRevealDelay = TimeSpan.FromSeconds(10);
    internal static readonly TimeSpan MaxBreakDeferral = TimeSpan.FromMinutes(2);

    public bool IsBreakActive => Phase == HealthPhase.Resting;

    public string CountdownText => HealthDurations.FormatCountdown(Remaining);

    /// <summary>
    /// Defaults kept until a settings read succeeds; a failed read leaves the previous values in
    /// place.
    /// </summary>
    private TimeSpan _workDuration = TimeSpan.FromMinutes(50);
    private TimeSpan _breakDuration = TimeSpan.FromMinutes(10);
    private bool _notifyOn = true;

    public event EventHandler? BreakStarted;

    public event EventHandler? BreakEnded;

    internal async Task ApplySettingsAsync(DateTime nowUtc, bool throwOnError = false)
    {
        var enabled = false;
        var work = _workDuration;
        var rest = _breakDuration;
        var notify = _notifyOn;
        if (_scopeFactory is not null)
        {
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
                enabled = await settings.GetBoolAsync("health.enabled", false);
                work = TimeSpan.FromMinutes(HealthDurations.ParseWork(await settings.GetAsync("health.workMinutes")));
                rest = TimeSpan.FromMinutes(HealthDurations.ParseBreak(await settings.GetAsync("health.breakMinutes")));
                notify = await settings.GetBoolAsync("health.notifyOn", true);
            }
            catch
            {
                // A failed read leaves the durations unchanged and stops the timer, unless the
                // caller asks to see the exception.
                if (throwOnError)
                {
                    throw;
                }

                Stop();
                return;
            }
        }

        _workDuration = work;
        _breakDuration = rest;
        _notifyOn = notify;
        if (!enabled)
        {
            Stop();
            return;
        }

        // Resets the tick baseline so the time before settings were applied is not taken for a
        // sleep gap.
        _lastTickUtc = nowUtc;
        if (Phase == HealthPhase.Off)
        {
            StartWork(nowUtc);
            return;
        }

        // Retiming while running keeps the current phase start; a running rest is never lengthened.
        var limit = Phase == HealthPhase.Resting ? _breakDuration : _workDuration;
        var elapsed = nowUtc - _phaseStartedUtc;
        // Example: a 10 minute rest with 4 elapsed, then settings change to 15, keeps 10 and
        // leaves 6. Changing to 5 leaves 1. A work limit shortened below the elapsed time gives
        // zero, so the next Tick starts the break.
        if (Phase == HealthPhase.Resting && limit > _phaseDuration)
        {
            limit = _phaseDuration;
        }

        _phaseDuration = limit;
        _phaseEndsUtc = _phaseStartedUtc + limit;
        Remaining = Max(TimeSpan.Zero, limit - elapsed);
    }

    internal void Tick(DateTime nowUtc, bool modalOpen)
    {
        if (Phase == HealthPhase.Off)
        {
            _lastTickUtc = nowUtc;
            return;
        }

        // Clamp after a clock step backwards: never show more than one phase
        // length left, which restarts the window.
        if (nowUtc < _phaseStartedUtc || (_phaseEndsUtc - nowUtc) > _phaseDuration)
        {
            // Example: 20 minutes into a 50 minute phase, the clock steps back an hour, so 90
            // minutes would remain; the window restarts with a full 50.
            _phaseStartedUtc = nowUtc;
            _phaseEndsUtc = nowUtc + _phaseDuration;
        }

        // A gap between ticks at least a break long (sleep/hibernate) counts as the break.
        var gap = _lastTickUtc == default ? TimeSpan.Zero : nowUtc - _lastTickUtc;
        // Only a working gap is treated this way; a rest simply runs out. With a 10 minute break,
        // a 12 minute sleep restarts a full work phase without raising BreakStarted.
        if (Phase == HealthPhase.Working && gap >= _breakDuration)
        {
            Arm(nowUtc, HealthPhase.Working, _workDuration);
            _lastTickUtc = nowUtc;
            return;
        }

        _lastTickUtc = nowUtc;
        Remaining = Max(TimeSpan.Zero, _phaseEndsUtc - nowUtc);
        // Recomputed every tick, so the skip button appears 10 seconds into a rest.
        CanSkip = Phase == HealthPhase.Resting && (nowUtc - _phaseStartedUtc) >= SkipRevealDelay;
        if (Remaining > TimeSpan.Zero)
        {
            return;
        }

        if (Phase == HealthPhase.Resting)
        {
            StartWork(nowUtc);
            return;
        }

        // A modal open at break time defers the overlay, but never past two minutes.
        if (modalOpen)
        {
            // ??= keeps the first deferral time. Example: a modal open at 0:00 holds the break at
            // 1:59 and forces it at 2:00; closing the modal earlier starts it on the next tick.
            _breakDueSinceUtc ??= nowUtc;
            if ((nowUtc - _breakDueSinceUtc.Value) < MaxBreakDeferral)
            {
                return;
            }
        }

        StartBreak(nowUtc);
    }

    [RelayCommand]
    private void SkipBreak()
    {
        // Ignores the command until the skip has been revealed.
        if (Phase != HealthPhase.Resting || !CanSkip)
        {
            return;
        }

        // Uses the last tick time rather than reading the clock, so all times stay on the
        // caller-supplied timeline.
        StartWork(_lastTickUtc);
    }

    internal void Stop()
    {
        // Captured before Phase changes; BreakEnded fires only when a rest is cut short, so it
        // stays paired with BreakStarted.
        var wasResting = Phase == HealthPhase.Resting;
        Phase = HealthPhase.Off;
        Remaining = TimeSpan.Zero;
        CanSkip = false;
        _breakDueSinceUtc = null;
        _phaseDuration = TimeSpan.Zero;
        if (wasResting)
        {
            BreakEnded?.Invoke(this, EventArgs.Empty);
        }
    }

    private void StartWork(DateTime nowUtc)
    {
        // Read before Arm, because Arm overwrites Phase.
        var wasResting = Phase == HealthPhase.Resting;
        Arm(nowUtc, HealthPhase.Working, _workDuration);
        if (wasResting)
        {
            BreakEnded?.Invoke(this, EventArgs.Empty);
        }
    }

    private void StartBreak(DateTime nowUtc)
    {
        // Set before Arm and the event, so handlers and the notification show the new tip.
        Tip = _tips.Next();
        Arm(nowUtc, HealthPhase.Resting, _breakDuration);
        BreakStarted?.Invoke(this, EventArgs.Empty);
        NotifyBreakStarted();
    }

    private void Arm(DateTime nowUtc, HealthPhase phase, TimeSpan duration)
    {
        _phaseStartedUtc = nowUtc;
        _phaseDuration = duration;
        _phaseEndsUtc = nowUtc + duration;
        _breakDueSinceUtc = null;
        CanSkip = false;
        Remaining = duration;
        // Set last, so handlers of the Phase change already see the new Remaining and CanSkip.
        Phase = phase;
    }

    private void NotifyBreakStarted()
    {
        if (!_notifyOn || _scopeFactory is null)
        {
            return;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            // GetService gives null for an unregistered service, so a missing notifier or player
            // is skipped.
            scope.ServiceProvider.GetService<IDesktopNotifier>()?.Show("Time for a break", Tip, null);
            scope.ServiceProvider.GetService<ISoundPlayer>()?.PlayNotification();
        }
        catch
        {
            // Best effort; the overlay renders regardless.
        }
    }

    private static TimeSpan Max(TimeSpan a, TimeSpan b) => a > b ? a : b;
}
