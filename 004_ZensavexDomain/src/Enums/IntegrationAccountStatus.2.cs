namespace Zensavex.Domain.Enums;

/// <summary>
/// Unverified is zero, so an account that was never checked is neither Active nor Failed.
/// </summary>
public enum IntegrationAccountStatus
{
    /// <summary>Never verified against the provider yet.</summary>
    Unverified = 0,

    /// <summary>Last verification succeeded.</summary>
    Active = 1,

    /// <summary>Last verification failed (bad token, wrong host, etc.).</summary>
    Failed = 2,
}
