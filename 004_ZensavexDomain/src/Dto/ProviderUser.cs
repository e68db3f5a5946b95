namespace Zensavex.Domain.Dto;

/// <summary>Result of <c>GetCurrentUserAsync</c>.</summary>
public record ProviderUser(
    string   ExternalId,
    string   Login,
    string?  Email,
    string?  DisplayName,
    IReadOnlyList<string>? TokenScopes = null);
