using Zensavex.Domain.Enums;

namespace Zensavex.Application.Services;

/// <summary>
/// Where to create the token for each provider (spec 008 / FR-016, T121). Each URL carries the one
/// permission the provider cannot explain itself — the selected-account picker (Boundary I-006/I-007)
/// had no way to say that a token without it would merge nothing.
/// </summary>
/// <remarks>
/// The base form opens on the account's own trusted server when one was typed, so GitHub Enterprise
/// and self-hosted servers don't send the user to github.com. The fine-grained token form is offered
/// beside the classic one because an organisation with SAML SSO accepts only a classic token
/// authorised under its SSO settings.
/// </remarks>
public static class ProviderTokenPages
{
    /// <summary>
    /// The best token-creation page for the provider, or the provider's own root when the typed URL
    /// isn't a usable absolute http(s) one — a half-typed base never produces a link that 404s.
    /// </summary>
    public static string For(ProviderKind kind, string? typedBaseUrl)
    {
        // Computed once; every provider branch receives either a validated absolute http(s) URL or
        // null.
        var root = NormalizeRoot(typedBaseUrl);
        return kind switch
        {
            ProviderKind.GitHub =>
                GitHubWebRoot(root) + "/settings/tokens/new?scopes=repo,project&description=Zensavex",
            ProviderKind.GitLab =>
                (root ?? "https://gitlab.com") + "/-/user_settings/personal_access_tokens?name=Zensavex&description=Zensavex&scopes=api",
            ProviderKind.AzureDevOps =>
                AzureDevOps(root),
            ProviderKind.Jira =>
                Jira(root),
            ProviderKind.Linear =>
                "https://linear.app/settings/account/security",
            ProviderKind.YouTrack =>
                YouTrack(root),
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
        };
    }

    /// <summary>
    /// A trimmed absolute http(s) URL with no trailing slash, or null — so a half-typed base never
    /// becomes part of a link that then 404s.
    /// </summary>
    private static string? NormalizeRoot(string? typedBaseUrl)
    {
        if (string.IsNullOrWhiteSpace(typedBaseUrl))
            return null;
        // Trailing slashes are removed so each suffix below starts with its own single "/".
        var trimmed = typedBaseUrl.Trim().TrimEnd('/');
        return Uri.TryCreate(trimmed, UriKind.Absolute, out var u)
               && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps)
            ? trimmed : null;
    }

    /// <summary>
    /// The fine-grained token form, prefilled with the repository permissions Zensavex needs (FR-031):
    /// contents and pull requests write; issues, statuses and metadata read.
    /// </summary>
    public static string GitHubFineGrained(string? typedBaseUrl)
    {
        var root = GitHubWebRoot(NormalizeRoot(typedBaseUrl));
        return root + "/settings/personal-access-tokens/new"
                   + "?name=Zensavex&description=Zensavex%20desktop"
                   + "&contents=write&pull_requests=write&issues=read&statuses=read&metadata=read";
    }

    /// <summary>
    /// Where the account's web UI lives — its typed URL's host, or github.com for a GitHub address
    /// (api.github.com, or a base that was already trimmed to /api/v3) — so a GitHub Enterprise or
    /// self-hosted server doesn't send the user to github.com.
    /// </summary>
    private static string GitHubWebRoot(string? root)
    {
        if (root is null)
            return "https://github.com";
        if (root.EndsWith("/api/v3", StringComparison.OrdinalIgnoreCase))
            root = root[..^"/api/v3".Length];
        if (!Uri.TryCreate(root, UriKind.Absolute, out var u) || u.Host.Length == 0)
            return "https://github.com";
        return u.Host.Equals("api.github.com", StringComparison.OrdinalIgnoreCase)
            ? "https://github.com"
            : root;
    }

    private static string AzureDevOps(string? root)
    {
        if (root is null)
            return "https://dev.azure.com";
        // Safe to construct: NormalizeRoot only returns strings that Uri.TryCreate already parsed
        // as absolute.
        var u = new Uri(root);
        // A bare dev.azure.com has no organisation in its path, so it cannot build an organisation
        // token page.
        return u.Host.Equals("dev.azure.com", StringComparison.OrdinalIgnoreCase)
               && u.AbsolutePath.TrimEnd('/').Length == 0
            ? "https://dev.azure.com"
            : root + "/_usersSettings/tokens";
    }

    private static string YouTrack(string? root)
        => root is null
            ? "https://www.jetbrains.com/help/youtrack/devportal/authentication-with-permanent-token.html"
            : root + "/users/me?tab=account-security";

    /// <summary>
    /// Any *.atlassian.net site is Cloud, whose tokens are created on the shared account page
    /// rather than the site.
    /// </summary>
    private static string Jira(string? root)
        => root is null || new Uri(root).Host.Contains(".atlassian.net", StringComparison.OrdinalIgnoreCase)
            ? "https://id.atlassian.com/manage-profile/security/api-tokens"
            : root + "/secure/ViewProfile.jspa?selectedTab=com.atlassian.pats.pats-plugin:jira-user-personal-access-tokens";
}
