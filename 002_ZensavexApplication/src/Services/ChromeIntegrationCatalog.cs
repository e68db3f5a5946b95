namespace Zensavex.Application.Services;

/// <summary>One Chrome user profile, enriched with the bits the integration UI keys on.</summary>
public sealed record ChromeProfileInfo(
    string Directory,
    string Name,
    string? GoogleEmail,
    bool HasClaudeExtension,
    bool IsLastUsed)
{
    /// <summary>Display label: profile name plus Google Account email when known.</summary>
    public string DisplayName => GoogleEmail is { Length: > 0 } email &&
    !string.Equals(email, Name, StringComparison.OrdinalIgnoreCase)
        ? $"{Name} · {email}"
        : Name;
}

/// <summary>
/// Named constants for the Claude-in-Chrome browser integration. The extension ships in two flavors:
/// the stable public listing and the test-version listing.
/// </summary>
public static class ClaudeInChrome
{
    /// <summary>Chrome Web Store listing (public build).</summary>
    public const string ExtensionStoreUrl = "https://chromewebstore.google.com/detail/claude/fcoeoabgfenejglbffodgkkbkcdhcgfn";

    /// <summary>Claude sign-in page; the extension inherits the browser's claude.ai session.</summary>
    public const string SignInUrl = "https://claude.ai/login";

    /// <summary>Extension IDs this app recognizes (public first).</summary>
    public static IReadOnlyList<string> ExtensionIds { get; } =
        ["fcoeoabgfenejglbffodgkkbkcdhcgfn", "dngcpimnedloihjnnfngkgjoidhnaolf"];
}
