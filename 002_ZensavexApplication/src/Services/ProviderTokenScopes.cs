/*
 * Holds the token guidance for each provider as read-only static data plus four lookups over it.
 * MissingScopes checks the scopes a provider reported against the one scope GitHub or GitLab
 * needs, and MissingScopesWarning turns such a list into the sentence shown after connecting.
 * PermissionFor names the permission a feed needs, and For hands back one of six shared guide
 * records. Nothing is mutable: the guides are built once during type initialization, before any
 * method here can read them.
 */
using Zensavex.Application.Dto;
using Zensavex.Domain.Enums;

namespace Zensavex.Application.Services;

/// <summary>
/// Which OAuth scopes Zensavex needs, which permission a fine-grained token carries for
/// each account feed, and the instructions shown while the user builds one.
///
/// One table serves both Settings and the connection wizard so the two cannot disagree
/// about what a working token looks like.
/// </summary>
public static class ProviderTokenScopes
{
    /// <summary>
    /// Shared by the Jira and YouTrack guides, so the status-change purpose reads the same for both
    /// providers.
    /// </summary>
    private const string IssueStatusUse = "change an issue's status from Zensavex";

    /// <summary>
    /// The scopes <paramref name="kind"/> needs that the provider did not report as granted —
    /// surfaced as a warning at connect time rather than as a 403 on the first pull-request
    /// action. Empty when the provider reported no scopes at all.
    /// </summary>
    public static IReadOnlyList<string> MissingScopes(
        ProviderKind kind,
        IReadOnlyCollection<string>? granted)
    {
        // The local function captures granted but only runs from the switch guards below, after
        // the null check. Each entry is trimmed and compared case-insensitively, and a null entry
        // never matches. For example, " Repo" satisfies "repo".
        bool Has(string scope) =>
            granted.Any(g => string.Equals(
                g?.Trim(),
                scope,
                StringComparison.OrdinalIgnoreCase));

        // Only null means nothing was reported. A non-null empty collection still goes through the
        // switch, so an empty GitHub list yields ["repo"].
        if (granted is null)
        {
            // An empty result means no warning is shown.
            return [];
        }

        // GitHub accepts either repo or public_repo but only ever names "repo" as missing.
        // Granting ["public_repo", "project"] gives an empty list, and ["read:user"] gives
        // ["repo"]. GitLab with ["read_api"] gives ["api"]. Every other provider always gets an
        // empty list.
        return kind switch
        {
            ProviderKind.GitHub when !Has("repo") && !Has("public_repo") => ["repo"],
            ProviderKind.GitLab when !Has("api") => ["api"],
            _ => [],
        };
    }

    /// <summary>
    /// The everyday-language line shown when a connected token lacks scopes the provider needs —
    /// connect would otherwise succeed and the first write would fail. Null when nothing is missing.
    ///
    /// <para>
    /// Lives here rather than in either shell so the desktop wizard and a future Settings view
    /// phrase the warning identically. What a "write" is is the provider's concept, not the
    /// view's.
    /// </para>
    /// </summary>
    public static string? MissingScopesWarning(ProviderKind kind, IReadOnlyCollection<string>? missing)
    {
        // Null and empty both mean there is nothing to warn about, so the caller can show the line
        // only when it is non-null.
        if (missing is null || missing.Count == 0)
        {
            return null;
        }

        // MissingScopes only reports scopes for GitHub and GitLab. A list passed in for any other
        // kind still gets the generic consequence.
        var what = kind switch
        {
            ProviderKind.GitHub => "private repositories, merges and reviews will fail",
            ProviderKind.GitLab => "merging, approvals and issue status changes will fail",
            _ => "some features will fail",
        };

        // Names are joined with ", ". For GitHub with ["repo"] this reads "Connected, but the
        // token is missing repo — private repositories, merges and reviews will fail. Create a new
        // token with the permissions above."
        return $"Connected, but the token is missing {string.Join(", ", missing)} — {what}. "
            + "Create a new token with the permissions above.";
    }

    /// <summary>
    /// The permission a fine-grained / scoped token must carry for a feed to sync.
    ///
    /// One table rather than a switch in each shell: the wizard and Settings both need it.
    /// Returns null where the provider has no permission to name for the feed.
    /// </summary>
    public static string? PermissionFor(ProviderKind kind, AccountSyncFeed feed)
    {
        // Arms are matched top to bottom, so each provider's Tasks arm must stay above its
        // wildcard arm or the wildcard would swallow it. GitHub and Azure DevOps map every
        // non-Tasks feed to their code permission, and GitLab answers "api" for every feed. Jira,
        // Linear and YouTrack have only a Tasks answer, so their other feeds fall through to null.
        return (kind, feed) switch
        {
            (ProviderKind.GitHub, AccountSyncFeed.Tasks) => "Issues: Read",
            (ProviderKind.GitHub, _) => "Pull requests: Read",
            (ProviderKind.AzureDevOps, AccountSyncFeed.Tasks) => "Work Items: Read",
            (ProviderKind.AzureDevOps, _) => "Code: Read",
            (ProviderKind.Jira, AccountSyncFeed.Tasks) => "Browse projects",
            (ProviderKind.Linear, AccountSyncFeed.Tasks) => "Permissions: Read",
            (ProviderKind.YouTrack, AccountSyncFeed.Tasks) => "Read Issue",
            (ProviderKind.GitLab, _) => "api",
            _ => null,
        };
    }

    /// <summary>
    /// Where to create a token, and the permission list that actually works there.
    /// </summary>
    public static ProviderTokenGuide For(ProviderKind kind)
    {
        // Unlike PermissionFor, an unlisted kind throws here rather than returning null. The same
        // instance is returned on every call, so callers must not treat it as their own copy.
        return kind switch
        {
            ProviderKind.GitHub => GitHub,
            ProviderKind.GitLab => GitLab,
            ProviderKind.AzureDevOps => AzureDevOps,
            ProviderKind.Jira => Jira,
            ProviderKind.Linear => Linear,
            ProviderKind.YouTrack => YouTrack,
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
        };
    }

    /// <summary>
    /// Two flavors, classic then fine-grained. Classic scopes carry no access level, so their
    /// Access is empty. Optional marks permissions a token can work without. The guide-level Notes
    /// at the bottom apply to both flavors, while each flavor's Notes apply only to itself.
    /// </summary>
    private static readonly ProviderTokenGuide GitHub = new(
        Flavors:
        [
            new TokenFlavorGuide(
                Title: "Classic token (recommended)",
                Permissions:
                [
                    new TokenPermission(
                        Name: "repo",
                        Access: "",
                        UsedFor: "pull requests, reviews, issues and CI of private repositories; merge and close pull requests"),
                    new TokenPermission(
                        Name: "project",
                        Access: "",
                        UsedFor: "change an issue's Status on a Projects board",
                        Optional: true),
                ],
                Notes: ["public_repo is enough if you only work in public repositories."]),
            new TokenFlavorGuide(
                Title: "Fine-grained token",
                Permissions:
                [
                    new TokenPermission(
                        Name: "Repository access",
                        Access: "All repositories",
                        UsedFor: "the Inbox searches every repository you can see"),
                    new TokenPermission(
                        Name: "Contents",
                        Access: "Read and write",
                        UsedFor: "merge, delete the merged branch"),
                    new TokenPermission(
                        Name: "Pull requests",
                        Access: "Read and write",
                        UsedFor: "create, close, draft and review pull requests; comments"),
                    new TokenPermission(
                        Name: "Issues",
                        Access: "Read",
                        UsedFor: "assigned issues"),
                    new TokenPermission(
                        Name: "Commit statuses",
                        Access: "Read",
                        UsedFor: "CI status"),
                    new TokenPermission(
                        Name: "Metadata",
                        Access: "Read",
                        UsedFor: "added automatically"),
                    new TokenPermission(
                        Name: "Projects (organization)",
                        Access: "Read and write",
                        UsedFor: "change an issue's Status on a Projects board",
                        Optional: true),
                ],
                Notes:
                [
                    "GitHub Actions check runs don't show: fine-grained tokens can't call the Checks API.",
                    "Repositories where you are an outside collaborator aren't reachable.",
                    "A token covers one owner, and Zensavex keeps one token per GitHub user — "
                        + "a second token replaces the first.",
                ]),
        ],
        Notes:
        [
            "An organization with SAML SSO needs a classic token authorized under Configure SSO.",
            "An organization can block classic tokens or require approval for fine-grained ones.",
        ]);

    /// <summary>
    /// The single "api" permission matches what MissingScopes requires and what PermissionFor
    /// returns for GitLab. Changing one of the three without the others makes Settings and the
    /// warnings disagree.
    /// </summary>
    private static readonly ProviderTokenGuide GitLab = new(
        Flavors:
        [
            new TokenFlavorGuide(
                Title: "Personal access token",
                Permissions:
                [
                    new TokenPermission(
                        Name: "api",
                        Access: "",
                        UsedFor: "every read and write: merge requests, approvals, pipelines, issues and their status"),
                ],
                Notes: ["read_api is not enough: every write would fail."]),
        ],
        Notes: ["A group that enforces fine-grained tokens rejects legacy scopes like api."]);

    /// <summary>
    /// Both Code and Work Items ask for write access, while PermissionFor names only the read level
    /// a feed needs to sync. There are no guide-level notes, so Notes is an empty list rather than
    /// null.
    /// </summary>
    private static readonly ProviderTokenGuide AzureDevOps = new(
        Flavors:
        [
            new TokenFlavorGuide(
                Title: "Personal access token — Custom defined scopes",
                Permissions:
                [
                    new TokenPermission(
                        Name: "Code",
                        Access: "Read & write",
                        UsedFor: "pull requests, reviews and votes, completion, branch policies, CI statuses"),
                    new TokenPermission(
                        Name: "Work Items",
                        Access: "Read & write",
                        UsedFor: "assigned work items and their state"),
                    new TokenPermission(
                        Name: "Project and Team",
                        Access: "Read",
                        UsedFor: "project list and visibility"),
                ],
                Notes: ["Organization: the one in your organization URL, or All accessible organizations."]),
        ],
        Notes: []);

    /// <summary>
    /// Cloud and Server / Data Center share the same two permissions and differ only in their
    /// notes. "Browse projects" is also PermissionFor's answer for Jira tasks.
    /// </summary>
    private static readonly ProviderTokenGuide Jira = new(
        Flavors:
        [
            new TokenFlavorGuide(
                Title: "Cloud — API token",
                Permissions:
                [
                    new TokenPermission(Name: "Browse projects", Access: "", UsedFor: "assigned issues"),
                    new TokenPermission(
                        Name: "Transition issues", Access: "", UsedFor: IssueStatusUse),
                ],
                Notes:
                [
                    "Use Create API token, not Create API token with scopes: a scoped token only "
                        + "works through api.atlassian.com, and Zensavex calls your site URL.",
                    "Email: your Atlassian account email.",
                ]),
            new TokenFlavorGuide(
                Title: "Server / Data Center 8.14+ — Personal Access Token",
                Permissions:
                [
                    new TokenPermission(Name: "Browse projects", Access: "", UsedFor: "assigned issues"),
                    new TokenPermission(
                        Name: "Transition issues", Access: "", UsedFor: IssueStatusUse),
                ],
                Notes: ["The email field is still required, but it isn't sent to the server."]),
        ],
        Notes: ["Browse projects and Transition issues are project permissions of your own account; "
            + "the token carries them."]);

    /// <summary>
    /// The Team access entry uses UsedFor to offer the narrower alternative to All teams rather
    /// than a purpose.
    /// </summary>
    private static readonly ProviderTokenGuide Linear = new(
        Flavors:
        [
            new TokenFlavorGuide(
                Title: "Personal API key",
                Permissions:
                [
                    new TokenPermission(
                        Name: "Permissions",
                        Access: "Full access, or Read + Write",
                        UsedFor: "assigned issues and changing their status"),
                    new TokenPermission(Name: "Team access", Access: "All teams", UsedFor: "or the teams you work in"),
                ],
                Notes: ["Create issues and Create comments alone don't cover the status change."]),
        ],
        Notes: ["A workspace admin must allow member API keys (Settings → Administration → API)."]);

    /// <summary>
    /// The Scope entry's UsedFor holds the choice to avoid rather than a use. "Read Issue" matches
    /// PermissionFor's answer for YouTrack tasks.
    /// </summary>
    private static readonly ProviderTokenGuide YouTrack = new(
        Flavors:
        [
            new TokenFlavorGuide(
                Title: "Permanent token",
                Permissions:
                [
                    new TokenPermission(
                        Name: "Scope", Access: "YouTrack", UsedFor: "not YouTrack Administration"),
                    new TokenPermission(Name: "Read Issue", Access: "", UsedFor: "assigned issues"),
                    new TokenPermission(
                        Name: "Update Issue", Access: "", UsedFor: IssueStatusUse),
                ],
                Notes: []),
        ],
        Notes: ["Read Issue and Update Issue are project permissions of your own account; the token carries them."]);
}
