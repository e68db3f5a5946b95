namespace Zensavex.Application.Dto;

/// <summary>
/// One Claude profile: a named account with its config directory and what
/// the last verification found out about it.
/// </summary>
public sealed record ClaudeProfile(
    Guid Id,
    string Name,
    ClaudeAuthKind AuthKind,
    // Null means the ambient default: the current shell's own CLAUDE_CONFIG_DIR,
    // or ~/.claude when there is none. Only the default profile leaves this empty.
    string? ConfigDirectory,
    string? AccountEmail = null,
    string? AccountLabel = null,
    DateTime? LastVerifiedAt = null,
    // The Chrome profile the Claude-in-Chrome extension runs under for this account; null when none is linked.
    string? ChromeProfileDirectory = null)
{
    /// <summary>The id of the always-present default profile.</summary>
    public static readonly Guid DefaultId = Guid.Empty;

    /// <summary>The name used when the user leaves it blank.</summary>
    public const string DefaultNameFallback = "Default";

    /// <summary>An older name of the default profile; <see cref="CreateDefault"/> replaces it with the fallback.</summary>
    public const string LegacyDefaultName = "Default (your Claude)";

    /// <summary>
    /// Explanatory text shown alongside the default profile wherever one is
    /// listed for choosing between — a picker, a remove confirmation — since
    /// the default has no config directory to show and is otherwise easy to
    /// take for a different account.
    /// </summary>
    public const string DefaultProfileHint = "Same Claude as in your terminal (~/.claude)";

    /// <summary>A fresh default profile, ready to become a row on first launch.</summary>
    public static ClaudeProfile CreateDefault(string? name = null) => new(
        DefaultId, string.IsNullOrWhiteSpace(name) || string.Equals(name.Trim(), LegacyDefaultName, StringComparison.Ordinal) ? DefaultNameFallback : name.Trim(),
        ClaudeAuthKind.CliLogin, ConfigDirectory: null);

    /// <summary>True for the always-present default profile, which cannot be removed.</summary>
    public bool IsDefault => Id == DefaultId;

    /// <summary>True once an account email has been recorded.</summary>
    public bool IsConnected => !string.IsNullOrEmpty(AccountEmail);

    /// <summary>Email and subscription, readable in one line, or null if neither is known.</summary>
    public string? AccountText
    {
        // Computed on each read, so it follows later email or label changes without being stored.
        get
        {
            var text = string.Join(" · ",
                new[] { AccountEmail, AccountLabel }.Where(part => !string.IsNullOrWhiteSpace(part)));
            // An empty join means neither part is known; null lets callers hide the line instead
            // of showing an empty string.
            return text.Length == 0 ? null : text;
        }
    }
}
