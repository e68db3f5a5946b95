namespace Zensavex.Application.Dto.Automation.Triggers;

/// <summary>
/// The trigger dispatch's reply plan: what to POST back to the caller (when they asked for one), the
/// <c>requestSchema</c> / <c>outputSchema</c> bodies they declared, and a validation error if the declared bodies
/// are malformed. Resolved before any run so the caller gets the run's outputs rather than just an exchange id.
/// </summary>
public sealed record TriggerReplyPlan
{
    /// <summary>The reply URL the run will POST to, or the empty string when the caller did not ask for one.</summary>
    public string Url { get; init; }

    /// <summary>The scope to authorize the reply URL against.</summary>
    public string Network { get; init; }

    /// <summary>A message when the scope rejected the reply URL; a dispatch refuses the request.</summary>
    public string? DestinationRejected { get; init; }

    /// <summary>The body returned to the caller as the reply, or the empty string.</summary>
    public string OutputSchema { get; init; }

    /// <summary>The input body the caller declared.</summary>
    public string RequestSchema { get; init; }
}
