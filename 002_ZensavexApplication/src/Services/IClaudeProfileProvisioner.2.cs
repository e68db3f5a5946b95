using Zensavex.Application.Dto;

namespace Zensavex.Application.Services;

/// <summary>
/// Fills an HOME-layout <see cref="ClaudeProfile" /> with the per-account setting bus's
/// additions: the account prompt and its per-account settings, the remote-control launch
/// flag, the user-settings-visible plugin install (statusline + push hooks), and the
/// <c>CLAUDE_CONFIG_DIR/CLAUDE.md</c> pointer. Non-HOME profiles are returned unchanged —
/// the classic config directory keeps the user's own everything. Idempotent.
/// </summary>
public interface IClaudeProfileProvisioner
{
    /// <summary>
    /// Safe to call before every launch, since it is idempotent and leaves non-HOME profiles
    /// untouched.
    /// </summary>
    Task<ClaudeProfileProvisionResult> ProvisionAsync(ClaudeProfile profile, CancellationToken cancellationToken = default);
}
