using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Triggers;

/// <param name="TriggerId">The opaque intake key in the URL.</param>
/// <param name="Issuer">The authorising session.</param>
/// <param name="AccountId">The account the binding acts under.</param>
/// <param name="WorkflowId">The workflow it acts on.</param>
/// <param name="BoundAt">When the binding was made.</param>
public sealed record TriggerBinding(
    string TriggerId,
    string Issuer,
    string AccountId,
    string WorkflowId,
    string NodeId,
    DateTimeOffset BoundAt)
{
    /// <summary>
    /// This is copied into Pinning together with FullAccess, so both values travel with the
    /// binding.
    /// </summary>
    public ExternalPushPin Push { get; init; }

    /// <summary>Whether the issuer held the full-access mode.</summary>
    public bool FullAccess { get; init; }

    /// <summary>What a coordinator is built from.</summary>
    public ExternalRunPinning Pinning => new(Push, FullAccess);
}
