namespace Zensavex.Application.Dto.Automation.Runs;

using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Durable delivery identity published when automation began.
/// Durable once published.
/// </summary>
public sealed record RunExternal(
    string TriggerId,
    string WorkflowId,
    string NodeId,
    string? Issuer = null,
    string? AccountId = null,
    string? SessionId = null,
    string? DeliveryId = null,
    string? RequestId = null,
    int Generation = 0,
    bool Test = false)
{
    /// <summary>
    /// Represents the external push pin durable and interactive automation fact.
    /// </summary>
    public ExternalPushPin? Push { get; init; }

    /// <summary>
    /// Represents the explicit full-access continuation fact.
    /// </summary>
    public bool FullAccess { get; init; }

    /// <summary>
    /// Checks whether another accepted delivery has the same authenticated owner and identity.
    /// </summary>
    public bool IsSameDelivery(RunExternal? other)
    {
        // Test deliveries never count as repeats, and a delivery without a DeliveryId never
        // matches, even against itself, so only identified live deliveries are treated as
        // duplicates. Comparisons are ordinal, so identifiers differing only in case are distinct
        // deliveries. Generation, SessionId, RequestId, Push and FullAccess are ignored, so a
        // retried delivery with a new generation still counts as the same.
        return
            other is not null &&
            !Test &&
            !other.Test &&
            DeliveryId is not null &&
            string.Equals(Issuer, other.Issuer, StringComparison.Ordinal) &&
            string.Equals(AccountId, other.AccountId, StringComparison.Ordinal) &&
            string.Equals(DeliveryId, other.DeliveryId, StringComparison.Ordinal) &&
            string.Equals(TriggerId, other.TriggerId, StringComparison.Ordinal) &&
            string.Equals(WorkflowId, other.WorkflowId, StringComparison.Ordinal) &&
            string.Equals(NodeId, other.NodeId, StringComparison.Ordinal);
    }
}

/// <summary>
/// Complete repository-neutral identity and push contract for an external run.
/// </summary>
public sealed record ExternalPushPin(
    Guid RepositoryId,
    string Repository,
    string PushUrl,
    string BaseBranch,
    bool Draft,
    Guid ProviderAccountId,
    string ProviderRepository);

/// <summary>
/// Private pending-creation identity keyed by the owning authenticated issuer and secret delivery.
/// </summary>
public sealed record RunReservation(
    string Issuer,
    string AccountId,
    string DeliveryId,
    string TriggerId,
    string WorkflowId,
    string NodeId,
    DateTimeOffset ReservedAt)
{
    /// <summary>
    /// Checks ownership and identity of a non-test external delivery.
    /// </summary>
    public bool Matches(RunExternal external)
    {
        // A reservation never claims a test delivery. Because Issuer, AccountId and DeliveryId are
        // non-nullable here, an external delivery whose owner or DeliveryId is null does not match
        // a reservation holding non-null values; SessionId, RequestId and Generation play no part.
        return
            external is not null && !external.Test &&
            string.Equals(Issuer, external.Issuer, StringComparison.Ordinal) &&
            string.Equals(AccountId, external.AccountId, StringComparison.Ordinal) &&
            string.Equals(DeliveryId, external.DeliveryId, StringComparison.Ordinal) &&
            string.Equals(TriggerId, external.TriggerId, StringComparison.Ordinal) &&
            string.Equals(WorkflowId, external.WorkflowId, StringComparison.Ordinal) &&
            string.Equals(NodeId, external.NodeId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Checks ownership and identity without comparing reservation time.
    /// </summary>
    public bool IsSameAs(RunReservation? other)
    {
        // Compares the same six fields as Matches but skips ReservedAt, so two reservations for
        // one delivery made at different times are treated as the same; record equality would
        // compare the timestamp too.
        return
            other is not null &&
            string.Equals(Issuer, other.Issuer, StringComparison.Ordinal) &&
            string.Equals(AccountId, other.AccountId, StringComparison.Ordinal) &&
            string.Equals(DeliveryId, other.DeliveryId, StringComparison.Ordinal) &&
            string.Equals(TriggerId, other.TriggerId, StringComparison.Ordinal) &&
            string.Equals(WorkflowId, other.WorkflowId, StringComparison.Ordinal) &&
            string.Equals(NodeId, other.NodeId, StringComparison.Ordinal);
    }
}

/// <summary>
/// The identity and — when persisted — durable file of a run, tagged by the lifecycle location.
/// </summary>
public sealed record RunLocation(
    RunLocationState State,
    AutomationRun? Run = null,
    RunReservation? Reservation = null);
