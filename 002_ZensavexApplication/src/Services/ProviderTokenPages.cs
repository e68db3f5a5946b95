using Zensavex.Domain.Enums;

namespace Zensavex.Application.Services;

/// <summary>
/// Where the user creates a token for a host — and, for Jira, which kind.
///
/// These are web pages, not the API roots ProviderKind.DefaultBaseUrl names:
/// github.com is not api.github.com, and a deep link that 404s trains the user to
/// distrust the button.
/// </summary>
public static class ProviderTokenPages
{
    /// <summary>
    /// The token page for <paramref name="kind"/>, under the typed base URL where there is one.
    /// For GitHub this is the classic token page with the scopes pre-selected.
    /// </summary>
    public static string For(ProviderKind kind, string typedBaseUrl)
    {
        // A typed URL that is empty or not absolute http(s) becomes null here, and each branch
        // below then uses its own public default page.
        var root = NormalizeRoot(typedBaseUrl);
        return kind switch
        {
            ProviderKind.GitHub =>
                GitHubWebRoot(root) + "/settings/tokens/new?scopes=repo,project&description=Zensavex",
            ProviderKind.GitLab =>
                (root ?? "https://gitlab.com")
                + "/-/user_settings/personal_access_tokens?name=Zensavex&description=Zensavex&scopes=api",
            ProviderKind.AzureDevOps => AzureDevOps(root),
            ProviderKind.Jira => JiraPage(root, null),
            ProviderKind.Linear => "https://linear.app/settings/account/security",
            ProviderKind.YouTrack => YouTrack(root),
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
        };
    }

    // The typed URL, trimmed, or null when it is not an absolute http(s) URL — there is
    // no default host to fall back to: a GitHub Enterprise user has no github.com page.
    private static string? NormalizeRoot(string? typedBaseUrl)
    {
        if (string.IsNullOrWhiteSpace(typedBaseUrl))
        {
            return null;
        }
        // Trailing slashes are dropped so the paths appended below never produce a double slash.
        var trimmed = typedBaseUrl.Trim().TrimEnd('/');
        // Other schemes, such as ssh or file, yield null, so a remote-style URL typed into the
        // base field falls back to the defaults.
        return Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                ? trimmed
                : null;
    }

    /// <summary>
    /// GitHub's fine-grained token page, org-less at /settings/personal-access-tokens/new, with
    /// Contents and Pull requests read/write and Issues, Commit statuses and Metadata read requested.
    /// Contents: Read and write is what unlocks private-repo PR creation; Pull requests alone only
    /// reaches public repositories.
    /// </summary>
    public static string GitHubFineGrained(string? typedBaseUrl)
    {
        return GitHubWebRoot(NormalizeRoot(typedBaseUrl))
            + "/settings/personal-access-tokens/new?name=Zensavex&description=Zensavex%20desktop"
            + "&contents=write&pull_requests=write&issues=read&statuses=read&metadata=read";
    }

    /// <summary>
    /// GitHub's *web* root derived from the account's *API* root: api.github.com maps to
    /// github.com, and an Enterprise root ending in /api/v3 loses that suffix.
    /// </summary>
    private static string GitHubWebRoot(string? root)
    {
        if (root is null)
        {
            return "https://github.com";
        }

        // The Enterprise suffix is removed before parsing, so only the host root is left to
        // receive /settings/....
        if (root.EndsWith("/api/v3", StringComparison.OrdinalIgnoreCase))
        {
            root = root[..^"/api/v3".Length];
        }

        // If cutting the suffix leaves something that no longer parses, the public site is used
        // rather than a broken link.
        if (!Uri.TryCreate(root, UriKind.Absolute, out var uri) || uri.Host.Length == 0)
        {
            return "https://github.com";
        }

        return uri.Host.Equals("api.github.com", StringComparison.OrdinalIgnoreCase)
            ? "https://github.com"
            : root;
    }

    private static string AzureDevOps(string? root)
    {
        // No account configured, or the cloud host without an organization: the cloud
        // landing page. Anything else gets its own token settings page.
        if (root is null)
        {
            return "https://dev.azure.com";
        }

        // This cannot throw, because root only arrives here after NormalizeRoot accepted it as an
        // absolute http(s) URL.
        var uri = new Uri(root);
        var isCloud = uri.Host.Equals("dev.azure.com", StringComparison.OrdinalIgnoreCase);
        // Any path counts as an organization: dev.azure.com/myorg gets
        // dev.azure.com/myorg/_usersSettings/tokens, while bare dev.azure.com gets the landing
        // page.
        var hasOrg = uri.AbsolutePath.TrimEnd('/').Length > 0;
        return isCloud && !hasOrg
            ? "https://dev.azure.com"
            : $"{root}/_usersSettings/tokens";
    }

    private static string YouTrack(string? root)
    {
        // With no site there is no account page to open, so the user gets the permanent-token help
        // page instead.
        return root is null
            ? "https://www.jetbrains.com/help/youtrack/devportal/authentication-with-permanent-token.html"
            : $"{root}/users/me?tab=account-security";
    }

    /// <summary>
    /// The Jira token page for a known deployment: Atlassian's account page for Cloud, the
    /// site's own personal access token tab otherwise.
    /// </summary>
    public static string Jira(string? typedSiteUrl, JiraDeploymentKind? deployment)
    {
        return JiraPage(NormalizeRoot(typedSiteUrl), deployment);
    }

    private static string JiraPage(string? root, JiraDeploymentKind? deployment)
    {
        // A deployment the caller already knows wins over the host guess, and no site at all is
        // treated as Cloud.
        if (root is null ||
            (deployment ?? JiraDeploymentHint.FromHost(root)) == JiraDeploymentKind.Cloud)
        {
            return "https://id.atlassian.com/manage-profile/security/api-tokens";
        }

        return $"{root}/secure/ViewProfile.jspa?selectedTab=com.atlassian.pats.pats-plugin:jira-user-personal-access-tokens";
    }
}
