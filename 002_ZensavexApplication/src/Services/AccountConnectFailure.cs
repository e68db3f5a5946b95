namespace Zensavex.Application.Services;

/// <summary>
/// Why an account-broker connection could not be established; each case has a distinct
/// operator recovery, so the harness boundary reports the exact cause rather than one
/// generic unavailability.
/// </summary>
public enum AccountConnectFailure
{
    /// <summary>
    /// The endpoint accepted no Zensavex protocol conversation: a firewall, wrong port, or a stale
    /// endpoint from a crashed instance. Reachability recovery.
    /// </summary>
    Refused,

    /// <summary>
    /// No endpoint descriptor is published at all — no broker is running. Idempotent launch
    /// recovery: start (or start again) the owning Zensavex instance.
    /// </summary>
    Unreachable
}
