using System.Linq;
using System.Text;
using Lucide.Avalonia;

namespace Zensavex.App.ViewModels;

/// <summary>
/// How a workflow's trigger reads in the list: the service it names and the
/// event it raises, rather than a typed id.
/// </summary>
public static class WorkflowTriggerPresentation
{
    public const string NoTrigger = "No trigger yet";

    /// <summary>
    /// Unlike the other services, Zensavex is also the fallback for any id no entry in Services
    /// claims, so Readable compares the raw segment with its key to tell a real "zensavex" id from an
    /// unknown one.
    /// </summary>
    public static readonly WorkflowTriggerService Zensavex =
        new("zensavex", "Zensavex", "B", null, "AccentBrush", null);

    /// <summary>
    /// An empty key never matches a trimmed, non-empty segment, so this entry is never returned by
    /// ServiceFor.
    /// </summary>
    public static readonly WorkflowTriggerService None =
        new("", "", "", null, "TextFaintBrush", null);

    /// <summary>
    /// Matched by key with an ordinal case-insensitive compare, so "GitHub.push" and "github.push"
    /// land on the same entry. Entries with a brush name carry no colour, and the reverse.
    /// </summary>
    private static readonly WorkflowTriggerService[] Services =
    [
        new("jira", "Jira", "J", null, "BrandJiraBrush", null),
        new("gitlab", "GitLab", "GL", null, "BrandGitLabBrush", null),
        new("github", "GitHub", "GH", null, "BrandGitHubBrush", null),
        new("telegram", "Telegram", "TG", null, null,
            Avalonia.Media.Color.FromRgb(0x5F, 0xB0, 0xE3)),
        new("loki", "Loki", "Lk", null, null,
            Avalonia.Media.Color.FromRgb(0xE0, 0xB0, 0x4C)),
        new("mailru", "Mail.ru", "M", null, null,
            Avalonia.Media.Color.FromRgb(0x5B, 0x9B, 0xE6)),
        new("schedule", "Schedule", "", LucideIconKind.Clock, "ToneGoldBrush", null),
    ];

    /// <summary>
    /// The family for an event id's first segment, or <see cref="Zensavex"/> for
    /// an id no built in service claims.
    /// </summary>
    public static WorkflowTriggerService ServiceFor(string eventId)
    {
        // The first dot-separated segment, trimmed; null for a blank id, which falls back to
        // Zensavex.
        var key = ServiceKey(eventId);
        if (key is null)
            return Zensavex;

        foreach (var service in Services)
            if (string.Equals(service.Key, key, StringComparison.OrdinalIgnoreCase))
                return service;
        return Zensavex;
    }

    /// <summary>
    /// The workflow list's detail cell: the trigger's <see cref="Readable"/>
    /// form, plus a "+N" count of extra triggers past the first a workflow may
    /// carry beyond it.
    /// </summary>
    public static string Summary(string eventId, int triggerCount)
    {
        var text = string.IsNullOrWhiteSpace(eventId) ? NoTrigger : Readable(eventId);
        // One trigger shows alone, and three show as the readable first one plus "+2". A count of
        // zero or one adds nothing.
        return triggerCount > 1 ? $"{text} +{triggerCount - 1}" : text;
    }

    /// <summary>
    /// A readable form of a trigger's event id (<c>jira.jql-match</c>) as the
    /// service it names and the event that service raises
    /// (<c>Jira · jql match</c>). An id no built in service claims shows its
    /// first segment as words, led into upper case.
    /// </summary>
    public static string Readable(string eventId)
    {
        // Trimmed and split with empty entries dropped, so "jira..jql-match" reads the same as
        // "jira.jql-match", and an id of only dots reads as NoTrigger.
        var segments = eventId.Trim().Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0)
            return NoTrigger;

        var service = ServiceFor(segments[0]);
        // An unknown first segment shows as its own words rather than as "Zensavex"; for example
        // "my_hook.fired" reads "My hook · fired".
        var head = service == Zensavex && !string.Equals(segments[0], Zensavex.Key, StringComparison.OrdinalIgnoreCase)
            ? Capitalized(Words(segments[0]))
            : service.Label;
        return segments.Length == 1
            ? head
            : head + " · " + string.Join(' ', segments.Skip(1).Select(Words));
    }

    private static string? ServiceKey(string eventId)
    {
        if (string.IsNullOrWhiteSpace(eventId)) return null;
        var id = eventId.Trim();
        var dot = id.IndexOf('.');
        return dot < 0 ? id : id[..dot];
    }

    /// <summary>
    /// An id segment as the prose it is: hyphens and underscores a space, a
    /// gap before a new capital a space (a word split wrongly is worse than
    /// one left whole), everything led into <b>lower</b> case with no further
    /// capital of its own.
    /// </summary>
    internal static string Words(string segment)
    {
        var sb = new StringBuilder(segment.Length + 4);
        for (var i = 0; i < segment.Length; i++)
        {
            var ch = segment[i];
            if (ch is '-' or '_')
            {
                sb.Append(' ');
                continue;
            }

            // A space goes in only where a capital follows a non-capital, so "jqlMatch" becomes
            // "jql match" while a run of capitals such as "PRMerged" stays whole as "prmerged".
            if (char.IsUpper(ch) && i > 0 && !char.IsUpper(segment[i - 1]))
                sb.Append(' ');
            sb.Append(char.ToLowerInvariant(ch));
        }

        return sb.ToString();
    }

    /// <summary>
    /// The same text with its first letter led into upper case, the rest
    /// untouched.
    /// </summary>
    internal static string Capitalized(string text) =>
        text.Length == 0
            ? text
            : char.ToUpperInvariant(text[0]) + text[1..];
}
