/*
 * Verification state of an integration account; Unverified is zero and so the default.
 */
namespace Zensavex.Domain.Enums;

public enum IntegrationAccountStatus
{
    Unverified = 0,
    Active = 1,
    Failed = 2
}
