namespace Zensavex.Application.Services;

/// <summary>
/// How an attempt to make Chrome the default for an account profile turned out, including the outcomes
/// that are not a failure.
/// </summary>
public enum ClaudeChromeEnableOutcome
{
    /// <summary>The account's own config now carries it.</summary>
    Enabled,

    /// <summary>
    /// Nothing to do and nothing failed: Chrome is not installed, or this account already has it on, or this is
    /// not the account the claude CLI itself reports using.
    /// </summary>
    NotAttempted,

    /// <summary>Chrome was eligible and Claude did not confirm it could be made the default.</summary>
    Failed
}
