using System.Collections.Immutable;
using Zensavex.Application.Dto;
using Zensavex.Application.Dto.Automation;
using Zensavex.Domain.Enums;

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>
/// The connections a selected package needs, declared once: the providers named
/// in its actions and event triggers (<c>jira.*</c>, <c>gitlab.*</c>,
/// <c>github.*</c>) and the Telegram notification channel.
/// </summary>
public static class SetupConnections
{
    /// <summary>The connection identifiers, in display order.</summary>
    public static ImmutableArray<string> Kinds { get; } =
        ImmutableArray.Create(Jira, GitLab, GitHub, Telegram);

    public const string Jira = "jira";
    public const string GitHub = "github";
    public const string GitLab = "gitlab";
    public const string Telegram = "telegram";

    /// <summary>
    /// The connection identifiers <paramref name="graph"/> needs, restricted to
    /// <see cref="Kinds"/>.
    /// </summary>
    public static ImmutableArray<string> Required(WorkflowGraph graph)
    {
        // Each node adds at most one kind per source: its action's "uses", its event ids and an
        // explicit "connection" field.
        ArgumentNullException.ThrowIfNull(graph);
        var found = new HashSet<string>(StringComparer.Ordinal);
        foreach (var node in graph.Nodes)
        {
            // Only action nodes are checked for "uses"; event ids and "connection" are read from
            // every node type.
            if (node.Type == WorkflowNodeType.Action)
            {
                var system = SystemOf(node.GetText("uses"));
                if (system is not null)
                {
                    found.Add(system);
                }
            }
            foreach (var eventId in WorkflowProposalValidator.EventIdsOf(node))
            {
                var system = SystemOf(eventId);
                if (system is not null)
                {
                    found.Add(system);
                }
            }
            // Case and surrounding spaces are ignored here, so " Jira " counts as jira.
            var connection = node.GetText("connection")?.Trim().ToLowerInvariant();
            if (connection is not null && Kinds.Contains(connection))
            {
                found.Add(connection);
            }
        }
        // Output follows Kinds order, not discovery order, and drops duplicates: a graph using
        // github.* then jira.* yields [jira, github].
        return Kinds.Where(found.Contains).ToImmutableArray();
    }

    /// <summary>
    /// The connection kind a provider's token belongs to.
    /// </summary>
    public static string? KindOf(ProviderKind provider)
        => provider switch
        {
            ProviderKind.Jira => Jira,
            ProviderKind.GitHub => GitHub,
            ProviderKind.GitLab => GitLab,
            _ => null,
        };

    /// <summary>
    /// Exact instructions for connecting one of these accounts: a token for a
    /// provider, a bot for Telegram. <paramref name="reason"/> names the action
    /// or trigger that needs it, so the person sees what breaks without it.
    /// </summary>
    public static SetupConnectionHelp Help(
        string kind,
        string reason,
        string? baseUrl,
        string? projectKey,
        string? sampleIssue)
    {
        ArgumentNullException.ThrowIfNull(kind);
        // Telegram needs a bot, not a provider token, so it gets fixed steps, no token page and
        // "telegram" as its settings target.
        if (kind == Telegram)
        {
            return new SetupConnectionHelp(
                Telegram,
                "Connect Telegram",
                reason,
                Steps:
                [
                    "Create a bot with @BotFather (/newbot) and copy its token. Use a new bot: one that already has a webhook is refused.",
                    "Create a group with Topics turned on, add the bot and make it an admin with “Manage topics”.",
                    "Open Settings › Automation › Telegram, paste the token, then send /start in the group.",
                ],
                null,
                Telegram,
                projectKey,
                sampleIssue);
        }
        // Any kind other than the four constants throws, including a differently cased "Jira",
        // because matching is exact.
        var provider = kind switch
        {
            Jira => ProviderKind.Jira,
            GitLab => ProviderKind.GitLab,
            GitHub => ProviderKind.GitHub,
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Not a kind the setup connects."),
        };
        var guide = ProviderTokenScopes.For(provider);
        var flavor = Flavor(provider, guide, baseUrl);
        var steps = ImmutableArray.CreateBuilder<string>();
        steps.Add("Create a token (" + flavor.Title + ") on the token page.");
        // Optional permissions are left out of the steps, so only scopes the token must have are
        // listed.
        foreach (var permission in flavor.Permissions.Where(p => !p.Optional))
        {
            // A permission with empty Access is shown as just its name and purpose.
            steps.Add(permission.Access.Length > 0
                ? $"{permission.Name}: {permission.Access} — {permission.UsedFor}"
                : permission.Name + " — " + permission.UsedFor);
        }
        steps.AddRange(flavor.Notes);
        steps.Add("Open Settings › Accounts, add a " + Title(kind) + " account with the token, then press “I've connected it”.");
        return new SetupConnectionHelp(
            kind,
            "Connect " + Title(kind),
            reason,
            steps.ToImmutable(),
            ProviderTokenPages.For(provider, baseUrl),
            "integrations",
            projectKey,
            sampleIssue);
    }

    private static string? SystemOf(string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return null;
        }
        // The part before the first dot is the system, so "gitlab.merge_request.opened" gives
        // gitlab; with no dot, or a leading dot, the whole id is used.
        var cut = id.IndexOf('.', StringComparison.Ordinal);
        var system = (cut > 0 ? id[..cut] : id).Trim().ToLowerInvariant();
        // Unknown prefixes return null, so ids for other systems add no connection.
        return Kinds.Contains(system) ? system : null;
    }

    /// <summary>
    /// Jira lists two token flavors: no address or an <c>.atlassian.net</c>
    /// address takes the first, any other address takes the second.
    /// </summary>
    private static TokenFlavorGuide Flavor(ProviderKind provider, ProviderTokenGuide guide, string? baseUrl)
    {
        // Non-Jira providers, and Jira with a single flavor, always take the first flavor; the
        // guide must list at least one.
        if (provider != ProviderKind.Jira || guide.Flavors.Count < 2)
        {
            return guide.Flavors[0];
        }
        // Matching is a substring test, so any address containing ".atlassian.net" takes the first
        // flavor.
        return baseUrl is null || baseUrl.Contains(".atlassian.net", StringComparison.OrdinalIgnoreCase)
            ? guide.Flavors[0]
            : guide.Flavors[1];
    }

    /// <summary>
    /// Any kind not matched falls through to "Telegram"; Help only passes kinds it has already
    /// checked.
    /// </summary>
    private static string Title(string kind) => kind switch
    {
        Jira => "Jira",
        GitLab => "GitLab",
        GitHub => "GitHub",
        _ => "Telegram",
    };
}
