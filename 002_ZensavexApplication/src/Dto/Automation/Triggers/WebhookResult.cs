namespace Zensavex.Application.Dto.Automation.Triggers;

/// <summary>
/// The outcome of a Webhook trigger configuration command (see spec 02-3):
/// <see cref="Secrets"/> non-null on success, <see cref="Refusal"/> a likely-transient cause (see
/// the failure taxonomy of spec 01-1) the editor shows verbatim to the author.
/// </summary>
public sealed record WebhookResult(WebhookSecrets? Secrets, string? Refusal)
{
    /// <summary>True when the command succeeded (see <see cref="Refusal"/>).</summary>
    public bool Succeeded => Refusal == null;

    /// <summary>A successful result, carrying <paramref name="secrets"/> if the command worked at all.</summary>
    public static WebhookResult Done(WebhookSecrets? secrets = null) => new(secrets, null);

    /// <summary>
    /// A result wrapping a likely-transient cause that halted the command before it could (see the
    /// failure taxonomy of spec 01-1) — shown verbatim to the author.
    /// </summary>
    public static WebhookResult Refused(string refusal) => new(null, refusal);
}
