using System.Globalization;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// The pull and merge requests and other links a run records — a pull request keyed by
/// <c>pr:{provider}:{repository}#{number}</c>.
/// </summary>
internal static partial class RunLinkBook
{
    /// <summary>The pull requests an output names — the <c>pr</c> verb's <c>pullRequest</c>, or a delivery's <c>pullRequests</c>.</summary>
    public static void FromOutput(RunStepContext context, Dto.Automation.Runs.RunValue output)
    {
        // A non-empty pullRequests list wins over the single pullRequest, so a delivery naming
        // several requests is recorded once per request and never again from pullRequest.
        if (output?["pullRequests"] is Dto.Automation.Runs.RunList all && all.Items.Length > 0)
            foreach (var value in all.Items) FromPullRequest(context, value);
        else FromPullRequest(context, output?["pullRequest"]);
    }

    private static void FromPullRequest(RunStepContext context, Dto.Automation.Runs.RunValue value)
    {
        if (value is not Dto.Automation.Runs.RunMap map) return;
        var url = map["url"].AsText();
        if (string.IsNullOrEmpty(url) || map["id"] is { IsNull: true }) return;
        // A numeric id is rendered as text, so 42 and "42" produce the same number and therefore
        // the same key.
        var number = map["id"] is Dto.Automation.Runs.RunNumber n ? n.ToText() : (map["id"].AsText() ?? "");
        if (number.Length == 0) return;

        // Provider and repository fall back to what the URL implies; a URL with no recognisable
        // repository leaves the repository empty rather than skipping the request.
        Put(context, new(map["provider"].AsText() ?? ProviderOf(url), map["repository"].AsText() ?? RepositoryOf(url) ?? "",
            number, url, map["headSha"].AsText(),
            map["state"].AsText() ?? "open", context.Run.Context.Cycle, Guid.TryParse(map["repositoryId"].AsText(), out var repoId) ? repoId : null,
            map["sourceBranch"].AsText(), map["targetBranch"].AsText(), map["title"].AsText(), null));
    }

    /// <summary>One <c>digest</c>/<c>card</c>/<c>doc</c> verb's own links.</summary>
    public static void FromVerb(RunStepContext context, Dto.Automation.Runs.RunVerb verb)
    {
        if (string.IsNullOrEmpty(verb.Url)) return;
        // A pr or mr verb is recorded as a pull request only when its URL ends in an all-digit
        // segment; otherwise it falls through to the other links.
        if (verb.Kind is "pr" or "mr" && NumberOf(verb.Url) is { } number)
            Put(context, new(ProviderOf(verb.Url), RepositoryOf(verb.Url) ?? "", number, verb.Url, null, "open",
                context.Run.Context.Cycle, null, null, null, verb.Title, null));
        else
        {
            var links = context.Run.Links;
            // Other links are deduplicated by exact URL, so recording the same link twice keeps
            // the first entry, with its title and time.
            if (links.Other.Any(o => string.Equals(o.Url, verb.Url, StringComparison.Ordinal))) return;
            context.Run = context.Run with
            {
                Links = links with
                {
                    Other = links.Other.Add(new(verb.Kind ?? "doc", verb.Url, verb.Title, verb.Exec, context.Now))
                }
            };
        }
    }

    public static void Topic(RunStepContext context, Dto.Automation.Runs.RunTelegramLink topic)
    {
        context.Run = context.Run with { Links = context.Run.Links with { Telegram = topic } };
        // The chat and topic ids are formatted with the invariant culture so the key is the same
        // whatever the process culture is.
        AddKey(context, string.Create(CultureInfo.InvariantCulture, $"tg:{topic.ChatId}:topic:{topic.TopicId}"));
    }

    /// <summary>Records a pull request: a request already held under the same key is replaced (its first cycle kept),
    /// a new one is added, and its key joins the run's correlation keys.</summary>
    private static void Put(RunStepContext context, Dto.Automation.Runs.RunPullRequestLink link)
    {
        var links = context.Run.Links;
        var key = KeyOf(link);
        var held = links.PullRequests.FirstOrDefault(p => string.Equals(KeyOf(p), key, StringComparison.OrdinalIgnoreCase));
        var pullRequests = held is null
            ? links.PullRequests.Add(link)
            : links.PullRequests.Replace(held, link with
            {
                Cycle = held.Cycle,
                HeadSha = link.HeadSha ?? held.HeadSha,
                RepositoryId = link.RepositoryId ?? held.RepositoryId,
                SourceBranch = link.SourceBranch ?? held.SourceBranch,
                TargetBranch = link.TargetBranch ?? held.TargetBranch,
                Title = link.Title ?? held.Title,
                SeenCycle = context.Run.Context.Cycle,
            });
        context.Run = context.Run with { Links = links with { PullRequests = pullRequests } };
        AddKey(context, key);
    }

    public static string KeyOf(Dto.Automation.Runs.RunPullRequestLink link) =>
        $"pr:{link.Provider}:{link.Repository}#{link.Id}";

    private static void AddKey(RunStepContext context, string key)
    {
        // Keys are compared without regard to case, so a key differing only in case from one
        // already held is not added.
        if (!context.Run.CorrelationKeys.Contains(key, StringComparer.OrdinalIgnoreCase))
            context.Run = context.Run with { CorrelationKeys = context.Run.CorrelationKeys.Add(key) };
    }

    private static string ProviderOf(string url)
    {
        var host = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host.ToLowerInvariant() : "";
        // Host matching is by substring, so any host containing github, including a self-hosted
        // one, maps to github.
        if (host.Contains("github", StringComparison.Ordinal)) return "github";
        if (host.Contains("gitlab", StringComparison.Ordinal)) return "gitlab";
        if (host.Contains("bitbucket", StringComparison.Ordinal)) return "bitbucket";
        if (host.Contains("dev.azure.com", StringComparison.Ordinal) || host.Contains("visualstudio.com", StringComparison.Ordinal)) return "azuredevops";
        // An unrecognised host becomes the provider name itself, and an unparsable URL becomes
        // unknown.
        return host.Length == 0 ? "unknown" : host;
    }

    /// <summary>
    /// The repository a pull or merge request URL names — the path segments before its <c>pull</c>, <c>pulls</c>,
    /// <c>-</c>, <c>merge_requests</c>, <c>pullrequest</c> or <c>pullrequests</c> segment. <c>null</c> when the URL
    /// is not one of those shapes.
    /// </summary>
    internal static string? RepositoryOf(string url)
    {
        // `pullrequest` / `pullrequests` (no "/" after "pull") is a single word, so it must stop the repository the
        // same as the other forms do, lest "pullrequest" be mistaken for part of the repository.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
        var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var marker = Array.FindIndex(segments, s =>
            s is "pull" or "pulls" or "-" or "merge_requests" or "pullrequest" or "pullrequests");
        // A marker in the first segment yields null, since there is no repository before it; for
        // example /org/repo/pull/7 gives org/repo.
        return marker > 0 ? string.Join('/', segments[..marker]) : null;
    }

    private static string? NumberOf(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
        var last = uri.AbsolutePath.TrimEnd('/').Split('/').LastOrDefault() ?? "";
        // A trailing slash is trimmed first, so …/pull/7/ still yields 7.
        return last.Length > 0 && last.All(char.IsAsciiDigit) ? last : null;
    }
}
