namespace Zensavex.Application.Services.AgentStatus;

/// <summary>
/// The stable <c>error</c> identifiers a Claude Code stop failure carries (<c>rate_limit</c>,
/// <c>authentication_failed</c>, <c>billing_error</c>, ...).
/// </summary>
public static class AgentErrorCodes
{
    public const string RateLimit = "rate_limit";

    /// <summary>True when the turn stopped because the account's usage limit was reached.</summary>
    public static bool IsUsageLimit(string? error)
        => string.Equals(error?.Trim(), RateLimit, StringComparison.OrdinalIgnoreCase);
}
