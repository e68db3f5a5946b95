namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>Everything the History-screen mask pass redacted, counted once so "why is this red" has an answer.</summary>
/// <remarks>
/// <para>
/// The red highlight in the conversation view is the union of the <c>[REDACTED]</c> masks the display-mask
/// pass writes and the <c>[NOT-A-KEY]</c> masks the secret scanner writes. These counts describe the mask
/// pass.
/// </para>
/// <para>
/// The share of text masked is not counted here; it is <see cref="RedactedText.MaskedShare"/>.
/// </para>
/// </remarks>
/// <param name="Secrets">Values the mask pass replaced with <c>[REDACTED]</c> because their key names a secret.</param>
/// <param name="Keys">Key-shaped assignments (<c>&lt;key&gt;=&lt;value&gt;</c>) redacted as one span.</param>
/// <param name="Emails">Email addresses the mask pass redacted.</param>
/// <param name="Queries">Search-engine query terms the mask pass found.</param>
public readonly record struct HistoryMaskCounts(int Secrets, int Keys, int Emails, int Queries)
{
    /// <summary>Secrets and key-shaped assignments together.</summary>
    public int SecretsAndKeys => Secrets + Keys;

    /// <summary>Secrets, keys and emails together; <see cref="Queries"/> are excluded.</summary>
    public int Detected => Secrets + Keys + Emails;
}
