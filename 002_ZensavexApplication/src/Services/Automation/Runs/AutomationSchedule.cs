using System.Collections.Immutable;
using System.Globalization;

using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Services.Automation.Format;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// A schedule trigger's registration, read from its node's <c>with</c>: the week days
/// (<c>days: [mon, …]</c>), the civil time of the meeting (<c>at: "09:30"</c>), the zone
/// (<c>timeZone</c>), how long before the meeting the run starts (<c>lead: 30m</c>), the report
/// period (<c>period: since|yesterday|day</c>) and what to do with a slot the program was not running
/// for (<c>ifMissed: run|skip</c>). A slot is the meeting's civil date and time in the zone; it is due
/// from <c>lead</c> before the meeting.
/// </summary>
public sealed record AutomationSchedule(
    ImmutableHashSet<string> Days,
    TimeSpan At,
    TimeZoneInfo Zone,
    TimeSpan Lead,
    string Period,
    bool SkipMissed)
{
    private static readonly string[] Week = ["sun", "mon", "tue", "wed", "thu", "fri", "sat"];

    /// <summary>How far back a first report reaches when nothing was reported before.</summary>
    public TimeSpan FirstWindow => TimeSpan.FromDays(1);

    /// <summary>The schedule of a trigger, or null when it has none that can be read.</summary>
    public static AutomationSchedule? Read(WorkflowTrigger trigger) => Read(trigger.Node);

    /// <summary>The schedule of a trigger node, or null when its <c>at</c>, <c>days</c> or zone cannot be read.</summary>
    public static AutomationSchedule? Read(WorkflowNode node)
    {
        if (node.Get("with") is not YamlMapping with)
        {
            return null;
        }

        if (Text(with, "at") is not { } atText
            || !TimeSpan.TryParseExact(atText, ["h\\:mm", "hh\\:mm"], CultureInfo.InvariantCulture, out var at)
            || at < TimeSpan.Zero || at >= TimeSpan.FromDays(1))
        {
            return null;
        }

        var days = with.Get("days") switch
        {
            YamlSequence sequence => sequence.Items.Select(i => i.Value).OfType<YamlScalar>()
                .Select(s => s.Value.Trim().ToLowerInvariant()),
            YamlScalar scalar => scalar.Value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(d => d.ToLowerInvariant()),
            _ => Week.Skip(1).Take(5),
        };
        var known = days.SelectMany(Expand).Where(Week.Contains).ToImmutableHashSet(StringComparer.Ordinal);
        if (known.IsEmpty)
        {
            return null;
        }

        TimeZoneInfo zone;
        try
        {
            zone = Text(with, "timeZone") is { } id ? TimeZoneInfo.FindSystemTimeZoneById(id) : TimeZoneInfo.Local;
        }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            return null;
        }

        var lead = Duration(Text(with, "lead")) ?? TimeSpan.Zero;
        var period = Text(with, "period") ?? "since";
        var skip = string.Equals(Text(with, "ifMissed"), "skip", StringComparison.OrdinalIgnoreCase);
        return new AutomationSchedule(known, at, zone, lead, period, skip);
    }

    /// <summary>The latest slot (civil time in <see cref="Zone"/>) that is due at <paramref name="now"/>, or
    /// null when none is; a missed slot whose meeting has begun is not due when <see cref="SkipMissed"/>.</summary>
    public DateTime? DueSlot(DateTimeOffset now)
    {
        var today = TimeZoneInfo.ConvertTime(now, Zone).Date;
        // Tomorrow's slot may already be due when the lead crosses midnight.
        for (var back = -1; back <= 8; back++)
        {
            var slot = today.AddDays(-back) + At;
            if (!Days.Contains(Week[(int)slot.DayOfWeek]))
            {
                continue;
            }

            var meeting = Instant(slot);
            if (meeting - Lead > now)
            {
                continue;
            }

            return SkipMissed && now > meeting ? null : slot;
        }

        return null;
    }

    /// <summary>The instant a civil time in <see cref="Zone"/> stands for; a time skipped by a clock change
    /// moves to the hour after.</summary>
    public DateTimeOffset Instant(DateTime civil)
    {
        var local = DateTime.SpecifyKind(civil, DateTimeKind.Unspecified);
        if (Zone.IsInvalidTime(local))
        {
            local = local.AddHours(1);
        }

        return new DateTimeOffset(local, Zone.GetUtcOffset(local));
    }

    private static string? Text(YamlMapping with, string key) =>
        with.Get(key) is YamlScalar { IsAbsent: false } scalar && scalar.Value.Trim() is { Length: > 0 } text ? text : null;

    private static IEnumerable<string> Expand(string day) => day switch
    {
        "weekdays" => Week.Skip(1).Take(5),
        "daily" or "everyday" => Week,
        _ => [day.Length > 3 ? day[..3] : day],
    };

    /// <summary>"30m", "1h", "90s", "2d" or a plain number of minutes.</summary>
    private static TimeSpan? Duration(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var unit = text[^1];
        var number = char.IsDigit(unit) ? text : text[..^1];
        if (!double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || value < 0)
        {
            return null;
        }

        return unit switch
        {
            's' => TimeSpan.FromSeconds(value),
            'h' => TimeSpan.FromHours(value),
            'd' => TimeSpan.FromDays(value),
            _ => TimeSpan.FromMinutes(value),
        };
    }
}
