namespace Zensavex.Application.Services.Automation.Triggers;

// Claim-to-run outcome: RateLimited keeps the uncommitted start for a retry; Refused, NoDeviceKey
// and Unreachable deliver the reason.
public enum TriggerClaimStatus { Claimed, RateLimited, Refused, NoDeviceKey, Unreachable }
