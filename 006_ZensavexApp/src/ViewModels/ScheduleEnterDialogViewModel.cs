using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

public partial class ScheduleEnterDialogViewModel : ViewModelBase
{
    /// <summary>Margin added to the CURRENT_RESETS_AT-derived instant when scheduling the
    /// refresh, so the resume does not fire before the limit has actually reset.</summary>
    internal static readonly TimeSpan ResetSafetyMargin = TimeSpan.FromMinutes(2);

    /// <summary>The options the dialog offers for when the refresh should run.</summary>
    public enum ScheduleEnterWhen
    {
        /// <summary>When the 5-hour limit resets — only shown when a fresh CURRENT_RESETS_AT is known.</summary>
        LimitReset,
        InOneHour,
        InFiveHours,
        Custom,
    }

    private readonly DateTimeOffset? _fiveHourResetsAt;
    private readonly bool _resetOffered;

    [ObservableProperty]
    private ScheduleEnterWhen selectedWhen;

    public ScheduleEnterDialogViewModel(DateTimeOffset? fiveHourResetsAt, Func<DateTime>? utcNow = null)
    {
        // Injectable clock so labels and due instants can be computed against a fixed now; labels
        // recompute on every read rather than being cached.
        UtcNow = utcNow ?? (() => DateTime.UtcNow);
        _fiveHourResetsAt = fiveHourResetsAt;
        // Only offered when the margined reset instant is still ahead of now; a stale reset time
        // makes the dialog fall back to In one hour.
        _resetOffered = fiveHourResetsAt is { } r && ComposeResetDueUtc(r) > UtcNow();
        // "When the 5-hour limit resets" is the pre-filled default; In one hour is the
        // default only when no fresh CURRENT_RESETS_AT is known.
        selectedWhen = _resetOffered ? ScheduleEnterWhen.LimitReset : ScheduleEnterWhen.InOneHour;
    }

    /// <summary>"When the 5-hour limit resets" is only offered when a known CURRENT_RESETS_AT is
    /// still in the future (a past one would compose a refresh that never fires).</summary>
    public bool ShowResetOption => _resetOffered;

    /// <summary>"When the 5-hour limit resets · H:mm" using the safety-margined instant; empty when
    /// no reset instant is known.</summary>
    public string ResetOptionLabel =>
        _fiveHourResetsAt is { } r ? $"When the 5-hour limit resets · {FormatLocal(ComposeResetDueUtc(r))}" : string.Empty;

    /// <summary>"In 1 hour · H:mm" with H:mm shown in the user's local zone.</summary>
    public string InOneHourLabel => $"In 1 hour · {FormatLocal(UtcNow().AddHours(1))}";

    /// <summary>"In 5 hours · H:mm" with H:mm shown in the user's local zone.</summary>
    public string InFiveHoursLabel => $"In 5 hours · {FormatLocal(UtcNow().AddHours(5))}";

    public bool IsResetSelected
    {
        get => SelectedWhen == ScheduleEnterWhen.LimitReset;
        set { if (value) SelectedWhen = ScheduleEnterWhen.LimitReset; }
    }

    public bool IsInOneHourSelected
    {
        get => SelectedWhen == ScheduleEnterWhen.InOneHour;
        set { if (value) SelectedWhen = ScheduleEnterWhen.InOneHour; }
    }

    public bool IsInFiveHoursSelected
    {
        get => SelectedWhen == ScheduleEnterWhen.InFiveHours;
        set { if (value) SelectedWhen = ScheduleEnterWhen.InFiveHours; }
    }

    public bool IsCustomSelected
    {
        get => SelectedWhen == ScheduleEnterWhen.Custom;
        set { if (value) SelectedWhen = ScheduleEnterWhen.Custom; }
    }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ScheduleCommand))]
    [NotifyPropertyChangedFor(nameof(ValidationError))]
    private string customTime = string.Empty;

    /// <summary>Inline under the field while Custom is selected and the entry won't resolve (empty is
    /// silent).</summary>
    public string? ValidationError =>
        SelectedWhen == ScheduleEnterWhen.Custom
        && !string.IsNullOrWhiteSpace(CustomTime)
        && ResolveCustomDueUtc(CustomTime, UtcNow(), LocalZone) is null
            ? "Enter a time as HH:mm, e.g. 09:30."
            : null;

    /// <summary>The dialog window wires this to close with the dialog result.</summary>
    public Action<bool>? RequestClose { get; set; }

    /// <summary>The composed refresh UTC instant once Schedule succeeds.</summary>
    public DateTime? ResultDueUtc { get; private set; }

    internal Func<DateTime> UtcNow { get; }

    /// <summary>
    /// Settable so the custom-time resolution and labels can use a zone other than the machine's.
    /// </summary>
    internal TimeZoneInfo LocalZone { get; set; } = TimeZoneInfo.Local;

    [RelayCommand(CanExecute = nameof(CanSchedule))]
    private void Schedule()
    {
        // A null result leaves the dialog open and ResultDueUtc null; RequestClose(true) is only
        // raised with a composed instant.
        ResultDueUtc = ComposeResult();
        if (ResultDueUtc is null)
        {
            return;
        }
        RequestClose?.Invoke(true);
    }

    /// <summary>Schedule is offered only while the chosen option composes a due instant.</summary>
    private bool CanSchedule() => ComposeResult() is not null;

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);

    /// <summary>
    /// The four radio-style booleans are derived from SelectedWhen, so each must be re-raised here;
    /// setting one to false is ignored and only true changes the selection.
    /// </summary>
    partial void OnSelectedWhenChanged(ScheduleEnterWhen value)
    {
        OnPropertyChanged(nameof(IsResetSelected));
        OnPropertyChanged(nameof(IsInOneHourSelected));
        OnPropertyChanged(nameof(IsInFiveHoursSelected));
        OnPropertyChanged(nameof(IsCustomSelected));
        OnPropertyChanged(nameof(ValidationError));
        ScheduleCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// LimitReset re-checks the construction-time flag, so a selection forced onto it without the
    /// option being shown yields null and Schedule stays open.
    /// </summary>
    private DateTime? ComposeResult() => SelectedWhen switch
    {
        ScheduleEnterWhen.LimitReset => _resetOffered ? ComposeResetDueUtc(_fiveHourResetsAt!.Value) : null,
        ScheduleEnterWhen.InOneHour => UtcNow().AddHours(1),
        ScheduleEnterWhen.InFiveHours => UtcNow().AddHours(5),
        ScheduleEnterWhen.Custom => ResolveCustomDueUtc(CustomTime, UtcNow(), LocalZone),
        _ => null,
    };

    /// <summary>
    /// SpecifyKind is required because ConvertTimeFromUtc throws when handed a Local-kind value;
    /// times are always shown as 24-hour HH:mm.
    /// </summary>
    private string FormatLocal(DateTime dueUtc) =>
        TimeZoneInfo.ConvertTimeFromUtc(
                DateTime.SpecifyKind(dueUtc, DateTimeKind.Utc), LocalZone)
            .ToString("HH:mm", CultureInfo.CurrentCulture);

    /// <summary>CURRENT_RESETS_AT plus the safety margin — the instant the refresh is scheduled
    /// for.</summary>
    internal static DateTime ComposeResetDueUtc(DateTimeOffset resetsAt) =>
        resetsAt.UtcDateTime + ResetSafetyMargin;

    /// <summary>Resolves a custom HH:mm in <paramref name="zone"/>: today if still in the
    /// future, else tomorrow; advances past a spring-forward gap. Backward transitions take
    /// <c>ConvertTimeToUtc</c>'s default occurrence.</summary>
    internal static DateTime? ResolveCustomDueUtc(string? input, DateTime nowUtc, TimeZoneInfo zone)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return null;
        }
        // Accepts one- or two-digit hours, e.g. "9:30" or "09:30"; seconds, AM/PM and out-of-range
        // values such as "24:00" do not parse.
        if (!TimeSpan.TryParseExact(input.Trim(), new[] { "h\\:mm", "hh\\:mm" }, CultureInfo.InvariantCulture, out var time))
        {
            return null;
        }
        var localNow = TimeZoneInfo.ConvertTimeFromUtc(
            DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc), zone);
        var candidate = localNow.Date + time;
        // Equal to now counts as past, so typing the current minute schedules for tomorrow rather
        // than for an instant that has already gone.
        if (candidate <= localNow)
        {
            candidate = candidate.AddDays(1);
        }
        // A local time that falls inside a spring-forward gap does not exist, so step forward in
        // 30-minute increments until it does; ConvertTimeToUtc would otherwise throw on an invalid
        // time.
        while (zone.IsInvalidTime(candidate))
        {
            candidate = candidate.AddMinutes(30);
        }
        return TimeZoneInfo.ConvertTimeToUtc(
            DateTime.SpecifyKind(candidate, DateTimeKind.Unspecified), zone);
    }
}
