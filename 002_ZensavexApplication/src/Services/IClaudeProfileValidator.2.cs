using Zensavex.Application.Dto;

namespace Zensavex.Application.Services;

/// <summary>
/// Verifies whether a profile can authenticate a Claude Code session. Design:
/// evidence-gated verdicts (a verdict without captured evidence — e.g. a testimonial
/// claim — is Unsigned, never Valid) and two shell-specific checks applicable to BOTH
/// shells (a HOME catalog feeds default.claude/ to every later shell):
/// shell purity (no load-bearing non-default credential in the ambient env — which day-1
/// keychain roots it checks depends on the layout) and global-login freshness. Global
/// roots hold NO standing email authority: the validated identity is the caller's
/// expectation (live default, or last_account_email), and the roots are consulted only
/// to detect an external switch (freshness).
///
/// Caller resolves the Default profile via the global Claude config (CLAUDE_CONFIG_DIR
/// unset) before calling this service — profile.ClaudeConfigDir is read as-is.
///
/// Catalog scope: read-only. Profile rows arrive fully validated; the service
/// observes filesystem auth state and reports. The one allowed write is the best-effort
/// expiry-stamp refresh for the evidence cache (WriteExpiryStampAsync, §5) — never an auth
/// mutation.
/// </summary>
public interface IClaudeProfileValidator
{
    /// <summary>True if ~/.claude/.claude.json still reports the expected email.</summary>
    Task<bool> GlobalLoginUnchangedAsync(
        string expectedEmail,
        CancellationToken cancellationToken = default);

    /// <summary>Verifies profile auth; see <see cref="ClaudeAuthStatus"/> for verdicts.</summary>
    Task<ClaudeAuthStatus> CheckAsync(
        ClaudeProfile profile,
        CancellationToken cancellationToken = default);
}
