/*
 * Turns an account's recorded sync problems into display lines, reporting one category by
 * precedence: a refused token wins, then no-access problems (one line per affected feed), then
 * rate limiting. If none of these is present, the result is an empty list. Helpers supply the
 * provider's display name, the wording for each feed and the fix text for a linked sign-in.
 * NeedsAttention picks out the same two kinds that For flags with true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.Domain.Enums;

namespace Zensavex.App.ViewModels;

public static class AccountProblemLines
{
    public static IReadOnlyList<AccountProblemLine> For(
        ProviderKind provider, string baseUrl, IEnumerable<AccountSyncProblemInfo> problems,
        DateTime utcNow, string? linkedVia = null)
    {
        List<AccountSyncProblemInfo> list = problems.ToList();
        string name = ProviderName(provider);

        if (list.Any(p => p.Kind == AccountSyncProblemKind.TokenRefused))
        {
            // An empty or null linkedVia yields null. For example, "gh" produces "…Run `gh auth
            // login` in a terminal, or replace it with a token."
            string fix = linkedVia is { Length: > 0 } ? linkedVia : null!;
            return fix is null
                ? [new AccountProblemLine(true, name + " refused this token at the last sync.", null)]
                : [new AccountProblemLine(true, $"Zensavex couldn't use {fix}'s sign-in at the last sync. {LinkedFix(fix)}, or replace it with a token.", null)];
        }

        // Sorting by Feed makes the lines follow the enum order of the feeds rather than the input
        // order.
        List<AccountSyncProblemInfo> noAccess = list
            .Where(p => p.Kind == AccountSyncProblemKind.NoAccess)
            .OrderBy(p => p.Feed)
            .ToList();
        if (noAccess.Count > 0)
        {
            return noAccess.Select(p => NoAccessLine(provider, baseUrl, p)).ToList();
        }

        List<AccountSyncProblemInfo> throttling = list
            .Where(p => p.Kind == AccountSyncProblemKind.RateLimited)
            .ToList();
        if (throttling.Count == 0)
        {
            return [];
        }

        // Only retry times still in the future count. The cast to nullable makes FirstOrDefault
        // return null when none remain, instead of DateTime.MinValue.
        DateTime? soonest = throttling
            .Where(p => p.RetryAt > utcNow)
            .Select(p => p.RetryAt!.Value)
            .Cast<DateTime?>()
            .OrderBy(at => at)
            .FirstOrDefault();
        // RetryAt is treated as UTC whatever its Kind. It is converted to local time and shown as
        // a 24-hour HH:mm.
        string when = soonest is { } at
            ? "Next sync at " + DateTime.SpecifyKind(at, DateTimeKind.Utc).ToLocalTime().ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) + "."
            : "Zensavex will try again on its own.";
        return [new AccountProblemLine(false, name + " is limiting requests for now. " + when, null)];
    }

    /// <summary>
    /// Besides the known tools, a name made only of uppercase ASCII letters, digits and
    /// underscores, such as MY_TOKEN, gets the shell-and-restart advice. Anything else, including
    /// an empty string, gets the sign-in advice.
    /// </summary>
    internal static string LinkedFix(string via) => via switch
    {
        "gh" => "Run `gh auth login` in a terminal",
        "glab" => "Run `glab auth login` in a terminal",
        "az" => "Run `az login` in a terminal",
        "jira-cli" => "Check jira-cli's token (`jira init`)",
        "linear-cli" => "Run `linear auth login` in a terminal",
        _ when via.Length > 0 && via.All(c => char.IsAsciiLetterUpper(c) || char.IsAsciiDigit(c) || c == '_') => "Set a working " + via + " in your shell and restart Zensavex",
        _ => "Sign in to " + via + " again",
    };

    private static AccountProblemLine NoAccessLine(ProviderKind provider, string baseUrl, AccountSyncProblemInfo problem)
    {
        string noun = FeedNoun(provider, problem.Feed);
        // A resource is prefixed when present, giving for example "repo-x issues". Otherwise only
        // the noun is used.
        string target = string.IsNullOrWhiteSpace(problem.Resource) ? noun : problem.Resource + " " + noun;
        string? scope = ProviderTokenScopes.PermissionFor(provider, problem.Feed);
        string detail = ProviderName(provider) + " denied access to " + target + "." + (scope is null ? string.Empty : " The token needs " + scope + ".");

        // Jira's page is built by a separate method with no deployment; the other providers go
        // through the generic lookup.
        string tokenPage = provider == ProviderKind.Jira
            ? ProviderTokenPages.Jira(baseUrl, deployment: null)
            : ProviderTokenPages.For(provider, baseUrl);
        return new AccountProblemLine(true, detail, "Create a new token ↗", tokenPage);
    }

    /// <summary>
    /// The feed is matched first. Any feed other than Tasks or PullRequests falls through to the
    /// activity wording.
    /// </summary>
    internal static string FeedNoun(ProviderKind provider, AccountSyncFeed feed) => (feed, provider) switch
    {
        (AccountSyncFeed.Tasks, ProviderKind.AzureDevOps) => "work items",
        (AccountSyncFeed.Tasks, _) => "issues",
        (AccountSyncFeed.PullRequests, ProviderKind.GitLab) => "merge requests",
        (AccountSyncFeed.PullRequests, _) => "pull requests",
        (_, ProviderKind.GitLab) => "merge request activity",
        _ => "pull request activity",
    };

    public static string ProviderName(ProviderKind provider) => provider switch
    {
        ProviderKind.AzureDevOps => "Azure DevOps",
        _ => provider.ToString(),
    };

    public static bool NeedsAttention(AccountSyncProblemKind kind) =>
        kind is AccountSyncProblemKind.TokenRefused or AccountSyncProblemKind.NoAccess;
}
