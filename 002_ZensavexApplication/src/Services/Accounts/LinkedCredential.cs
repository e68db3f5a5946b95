namespace Zensavex.Application.Services.Accounts;

/// <summary>
/// What an external tool handed over for a <see cref="LinkedCredentialLocator"/>: the token and,
/// when the tool records one, the moment it stops being good.
/// </summary>
public sealed record LinkedCredential(string Token, DateTimeOffset? ExpiresAt = null);
