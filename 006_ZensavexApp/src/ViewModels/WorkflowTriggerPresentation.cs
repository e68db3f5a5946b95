/*
 * Turns dot-separated workflow event ids, whose first segment names a service, into display
 * descriptors and readable labels. ServiceFor picks the webhook descriptor first, then matches the
 * first segment case-insensitively against a fixed table, and falls back to Zensavex. Readable and
 * Summary build on it to produce "Service · words" text, with Words and Capitalized turning camel,
 * dashed or underscored segments into spaced words. WorkflowWebhookTarget gives a webhook push
 * target a label showing either its repository mapping or its problem.
 */
using Zensavex.Application.Dto.Automation.Triggers;
using Zensavex.Application.Services.Automation;
using Avalonia.Media;
using Lucide.Avalonia;

namespace Zensavex.App.ViewModels;

public static class WorkflowTriggerPresentation
{
    public const string NoTrigger = "No trigger yet";

    /// <summary>
    /// Fallback descriptor for unmatched ids; Readable compares ServiceFor's result with this field
    /// to spot the fallback.
    /// </summary>
    public static readonly WorkflowTriggerService Zensavex = new(
        "zensavex", "Zensavex", "B", null, "AccentBrush", null);
    public static readonly WorkflowTriggerService None = new(
        "", "", "", null, "TextFaintBrush", null);
    public static readonly WorkflowTriggerService Invalid = new(
        "invalid", "", "", LucideIconKind.CircleAlert, "ToneRedBrush", null);
    public static readonly WorkflowTriggerService Webhook = new(
        "webhook", "Webhook", "", LucideIconKind.Webhook,
        "WorkflowEventBrush", null);

    /// <summary>
    /// Searched in order and matched by key ignoring case, so the first entry with an equal key
    /// wins.
    /// </summary>
    private static readonly WorkflowTriggerService[] Services =
    [
        new("jira", "Jira", "J", null, "BrandJiraBrush", null),
        new("gitlab", "GitLab", "GL", null, "BrandGitLabBrush", null),
        new("github", "GitHub", "GH", null, "BrandGitHubBrush", null),
        new("telegram", "Telegram", "TG", null, null, Color.FromRgb(0x5F, 0xB0, 0xE3)),
        new("loki", "Loki", "Lk", null, null, Color.FromRgb(0xE0, 0xB0, 0x4C)),
        new("mailru", "Mail.ru", "M", null, null, Color.FromRgb(0x5B, 0x9B, 0xE6)),
        new("schedule", "Schedule", "", LucideIconKind.Clock,
            "ToneGoldBrush", null),
    ];

    /// <summary>
    /// Only the part before the first dot is looked up, e.g. " GitHub.push " gives key "GitHub",
    /// which matches "github".
    /// </summary>
    public static WorkflowTriggerService ServiceFor(string eventId)
    {
        if (WorkflowFormat.IsWebhookEvent(eventId)) return Webhook;
        var key = ServiceKey(eventId);
        // Blank or whitespace-only ids have no key and resolve to Zensavex, not None.
        if (key is null) return Zensavex;
        foreach (var service in Services)
            if (string.Equals(service.Key, key, StringComparison.OrdinalIgnoreCase))
                return service;
        return Zensavex;
    }

    public static string Summary(string eventId, int triggerCount)
    {
        var trigger = string.IsNullOrWhiteSpace(eventId) ? NoTrigger : Readable(eventId);
        // One or no triggers show only the first; "jira.issueCreated" with 3 triggers gives "Jira
        // · issue created +2".
        return triggerCount <= 1 ? trigger : $"{trigger} +{triggerCount - 1}";
    }

    public static string Readable(string eventId)
    {
        if (WorkflowFormat.IsWebhookEvent(eventId)) return Webhook.Label;
        // Empty parts are dropped, so an id of only dots has no segments and reads as NoTrigger.
        var segments = eventId.Trim().Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0) return NoTrigger;
        var service = ServiceFor(segments[0]);
        // A first segment that matches no known service falls back to Zensavex, so only a literal
        // "zensavex" keeps the Zensavex label; unknown prefixes show their own spaced, capitalised
        // segment, e.g. "acmeCorp.push" gives "Acme corp · push".
        var serviceLabel = service == Zensavex
            && !string.Equals(segments[0], Zensavex.Key, StringComparison.OrdinalIgnoreCase)
                ? Capitalized(Words(segments[0]))
                : service.Label;
        return segments.Length == 1
            ? serviceLabel
            : $"{serviceLabel} · {string.Join(' ', segments.Skip(1).Select(Words))}";
    }

    private static string? ServiceKey(string eventId)
    {
        if (string.IsNullOrWhiteSpace(eventId)) return null;
        var trimmed = eventId.Trim();
        var dot = trimmed.IndexOf('.');
        // "jira.issue.created" gives "jira"; an id without a dot is used whole after trimming.
        return dot < 0 ? trimmed : trimmed[..dot];
    }

    // Space out a lower-camel event segment for display.
    internal static string Words(string segment)
    {
        var builder = new System.Text.StringBuilder(segment.Length + 4);
        for (var i = 0; i < segment.Length; i++)
        {
            var ch = segment[i];
            // Dashes and underscores become spaces and are not copied.
            if (ch is '-' or '_')
                builder.Append(' ');
            else
            {
                // A space goes before a capital only when the previous character is not a capital,
                // so "issueCreated" gives "issue created" but "URLChanged" gives "urlchanged".
                if (char.IsUpper(ch) && i > 0
                    && !char.IsUpper(segment[i - 1]))
                    builder.Append(' ');
                builder.Append(char.ToLowerInvariant(ch));
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// Only the first character is upper-cased; an empty string comes back unchanged.
    /// </summary>
    internal static string Capitalized(string text) =>
        text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];
}

public sealed record WorkflowWebhookTarget(WebhookPushTarget Target)
{
    /// <summary>
    /// A pinnable target shows its repository mapping with the provider account; otherwise the
    /// repository is shown with the reason it cannot be pinned.
    /// </summary>
    public string Label => Target.CanPin
        ? $"{Target.Repository} · {Target.ProviderRepository} ({Target.ProviderAccountName})"
        : $"{Target.Repository} — {Target.Problem}";

    public bool CanPin => Target.CanPin;

    /// <summary>
    /// Anything that renders the record as text shows the same Label.
    /// </summary>
    public override string ToString() => Label;
}
