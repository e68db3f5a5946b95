using Zensavex.Domain.Dto;

namespace Zensavex.Application.Dto;

/// <summary>
/// One-shot bundle returned by <see cref="Abstractions.IJiraAccountVerifier"/>
/// after the new account dialog successfully hits Jira's /myself endpoint.
/// Lets the caller save without constructing a half-built IntegrationAccount
/// or paying for a second verification.
/// </summary>
public sealed record JiraAccountVerification(
    string SiteUrl,
    string Email,
    string Credential,
    ProviderUser User)
{
    // Keeps the email and credential out of logged output.
    public override string ToString() =>
        $"JiraAccountVerification {{ SiteUrl = {SiteUrl}, User = {User.ExternalId} }}";
}
