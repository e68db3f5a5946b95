namespace Zensavex.Application.Services;

/// <summary>
/// Captured Claude login state, derived from <c>claude auth status --json</c>. <c>LoggedIn</c> is
/// <c>false</c> when the command failed, emitted non-JSON, or reported <c>loggedIn: false</c>; the
/// caller can still read <c>Error</c> to distinguish "logged out" from "could not run".
/// </summary>
public sealed record ClaudeAuthStatus(
    bool LoggedIn,
    string? AuthMethod = null,
    string? Email = null,
    string? OrganizationName = null,
    string? SubscriptionType = null,
    string? Error = null)
{
    /// <summary>
    /// Joins only the non-blank parts with " · ", so an organization "Acme" and subscription "pro"
    /// give "Acme · pro", a lone value appears without a separator, and both blank yields null
    /// rather than an empty string. Email and AuthMethod never appear in the label.
    /// </summary>
    public string? AccountLabel =>
        string.Join(" · ", new[] { OrganizationName, SubscriptionType }
            .Where(p => !string.IsNullOrWhiteSpace(p))) is { Length: > 0 } label ? label : null;
}
