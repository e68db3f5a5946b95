using Zensavex.Application.Dto;
using Zensavex.Domain.Enums;

namespace Zensavex.Application.Services;

/// <summary>
/// The permissions a token needs for Zensavex to work against that provider (spec 008 / FR-015, FR-016,
/// FR-017). A 401 names you; a 403, a 404 on a repo you can see, and an empty Inbox don't — the
/// connect dialog reads the scopes Zensavex sent and says so instead.
/// </summary>
/// <remarks>
/// The list is the built-in mode's (spec 008 / FR-019) and is deliberately NOT the union of every
/// tool a mode takes — asking for a mode's optional tools would turn "the token is missing repo"
/// into a warning nobody can act on. Projects: write is on GitHub's list because changing an issue's
/// Status (UR-005) rides the same token; a token without it can still do everything else, so a write
/// to a board fails on its own.
/// </remarks>
public static class ProviderTokenScopes
{
    private const string IssueStatusUse = "change an issue's status from Zensavex";

    /// <summary>
    /// The scopes the built-in mode needs that the granted set doesn't carry (spec 008 / FR-014,
    /// FR-017). A null <paramref name="granted"/> set returns an empty list — nothing to warn about yet.
    /// </summary>
    /// <remarks>
    /// GitHub answers X-OAuth-Scopes with "repo"; a member of a public repository holds "public_repo"
    /// instead, and that is all those calls ask for — counting it keeps a correct token from being
    /// told its scope is missing.
    /// </remarks>
    public static IReadOnlyList<string> MissingScopes(
        ProviderKind kind, IReadOnlyCollection<string>? granted)
    {
        // Null means no scopes were read yet; an empty collection instead reports every required
        // scope missing.
        if (granted is null)
            return [];
        // Each granted entry is trimmed and compared case-insensitively, so " Repo" counts as
        // "repo".
        bool Has(string scope) => granted.Any(g =>
            string.Equals(g?.Trim(), scope, StringComparison.OrdinalIgnoreCase));
        // Only GitHub and GitLab are checked; every other provider reports nothing missing.
        return kind switch
        {
            ProviderKind.GitHub => Has("repo") || Has("public_repo") ? [] : ["repo"],
            ProviderKind.GitLab => Has("api") ? [] : ["api"],
            _ => []
        };
    }

    /// <summary>
    /// The spec 008 / FR-017 sentence for a token that answered but lacks a scope — what will fail
    /// because of it, in one line. Null when nothing is missing.
    /// </summary>
    public static string? MissingScopesWarning(
        ProviderKind kind, IReadOnlyCollection<string>? missing)
    {
        // Matches both null and an empty collection.
        if (missing is not { Count: > 0 })
            return null;
        var what = kind switch
        {
            ProviderKind.GitHub => "private repositories, merges and reviews will fail",
            ProviderKind.GitLab => "merging, approvals and issue status changes will fail",
            _ => "some features will fail"
        };
        // The missing scopes are joined with ", ", e.g. "repo" alone gives "missing repo — private
        // repositories, merges and reviews will fail."
        return $"Connected, but the token is missing {string.Join(", ", missing)} — {what}. "
               + "Create a new token with the permissions above.";
    }

    /// <summary>
    /// The guided-creation content for the provider (spec 003a / FR-001..FR-002, T108). Each
    /// entry is grounded in the provider's own token documentation; nothing Zensavex needs is
    /// omitted.
    /// </summary>
    public static ProviderTokenGuide For(ProviderKind kind) => kind switch
    {
        ProviderKind.GitHub => GitHub,
        ProviderKind.GitLab => GitLab,
        ProviderKind.AzureDevOps => AzureDevOps,
        ProviderKind.Jira => Jira,
        ProviderKind.Linear => Linear,
        ProviderKind.YouTrack => YouTrack,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
    };

    /// <summary>
    /// The classic flavor is first, matching its "recommended" label and the SAML SSO note below.
    /// </summary>
    private static readonly ProviderTokenGuide GitHub = new(
        [
            new TokenFlavorGuide(
                "Classic token (recommended)",
                [
                    new TokenPermission("repo", "",
                        "pull requests, reviews, issues and CI of private repositories; merge and close pull requests"),
                    new TokenPermission("project", "",
                        "change an issue's Status on a Projects board", OptionalForMode: true)
                ],
                ["public_repo is enough if you only work in public repositories."]),
            new TokenFlavorGuide(
                "Fine-grained token",
                [
                    new TokenPermission("Repository access", "All repositories",
                        "the Inbox searches every repository you can see"),
                    new TokenPermission("Contents", "Read and write",
                        "merge, delete the merged branch"),
                    new TokenPermission("Pull requests", "Read and write",
                        "create, close, draft and review pull requests; comments"),
                    new TokenPermission("Issues", "Read", "assigned issues"),
                    new TokenPermission("Commit statuses", "Read", "CI status"),
                    new TokenPermission("Metadata", "Read", "added automatically"),
                    new TokenPermission("Projects (organization)", "Read and write",
                        "change an issue's Status on a Projects board", OptionalForMode: true)
                ],
                [
                    "GitHub Actions check runs don't show: fine-grained tokens can't call the Checks API.",
                    "Repositories where you are an outside collaborator aren't reachable.",
                    "A token covers one owner, and Zensavex keeps one token per GitHub user — a second "
                        + "token replaces the first."
                ])
        ],
        ["An organization with SAML SSO needs a classic token authorized under Configure SSO.",
            "An organization can block classic tokens or require approval for fine-grained ones."]);

    /// <summary>
    /// Only api is listed because read_api cannot perform the writes, as its own note says.
    /// </summary>
    private static readonly ProviderTokenGuide GitLab = new(
        [
            new TokenFlavorGuide(
                "Personal access token",
                [
                    new TokenPermission("api", "",
                        "every read and write: merge requests, approvals, pipelines, issues and "
                            + "their status")
                ],
                ["read_api is not enough: every write would fail."])
        ],
        ["A group that enforces fine-grained tokens rejects legacy scopes like api."]);

    private static readonly ProviderTokenGuide AzureDevOps = new(
        [
            new TokenFlavorGuide(
                "Personal access token — Custom defined scopes",
                [
                    new TokenPermission("Code", "Read & write",
                        "pull requests, reviews and votes, completion, branch policies, CI statuses"),
                    new TokenPermission("Work Items", "Read & write",
                        "assigned work items and their state"),
                    new TokenPermission("Project and Team", "Read", "project list and visibility")
                ],
                ["Organization: the one in your organization URL, or All accessible organizations."])
        ],
        []);

    /// <summary>
    /// Both Jira flavors list the same two project permissions; they differ in where the token is
    /// created and how the email is used.
    /// </summary>
    private static readonly ProviderTokenGuide Jira = new(
        [
            new TokenFlavorGuide(
                // A scoped token 401s against the site URL, so the wrong one here is a connect that
                // says Invalid email or API token for a good token.
                "Cloud — API token",
                [
                    new TokenPermission("Browse projects", "", "assigned issues"),
                    new TokenPermission("Transition issues", "", "change an issue's status from Zensavex")
                ],
                [
                    "Use Create API token, not Create API token with scopes: a scoped token only works "
                        + "through api.atlassian.com, and Zensavex calls your site URL.",
                    "Email: your Atlassian account email."
                ]),
            new TokenFlavorGuide(
                "Server / Data Center 8.14+ — Personal Access Token",
                [
                    new TokenPermission("Browse projects", "", "assigned issues"),
                    new TokenPermission("Transition issues", "", "change an issue's status from Zensavex")
                ],
                ["The email field is still required, but it isn't sent to the server."])
        ],
        ["Browse projects and Transition issues are project permissions of your own account; the "
            + "token carries them."]);

    private static readonly ProviderTokenGuide Linear = new(
        [
            new TokenFlavorGuide(
                "Personal API key",
                [
                    new TokenPermission("Permissions", "Full access, or Read + Write",
                        "assigned issues and changing their status"),
                    new TokenPermission("Team access", "All teams", "or the teams you work in")
                ],
                ["Create issues and Create comments alone don't cover the status change."])
        ],
        ["A workspace admin must allow member API keys (Settings → Administration → API)."]);

    /// <summary>
    /// The Scope entry names what to pick and what to avoid, not a permission Zensavex uses itself.
    /// </summary>
    private static readonly ProviderTokenGuide YouTrack = new(
        [
            new TokenFlavorGuide(
                "Permanent token",
                [
                    new TokenPermission("Scope", "YouTrack", "not YouTrack Administration"),
                    new TokenPermission("Read Issue", "", "assigned issues"),
                    new TokenPermission("Update Issue", "", "change an issue's status from Zensavex")
                ],
                [])
        ],
        ["Read Issue and Update Issue are project permissions of your own account; the token carries "
            + "them."]);
}
