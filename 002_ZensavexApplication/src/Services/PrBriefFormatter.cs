using System.Text;

namespace Zensavex.Application.Services;

/// <summary>
/// One unresolved thread on a pull request, reduced to what an agent needs: who, what, and whether it
/// mentioned you.
/// </summary>
internal sealed record PrFeedbackItem(string Author, string Body, string VerdictLabel, bool IsMention = false);

/// <summary>A pull request's non-successful status check, reduced to what the brief names.</summary>
internal sealed record PrCheckItem(string Name, string Url);

/// <summary>
/// Composes the opening message seeded into a session launched from a pull request's card menu.
/// </summary>
/// <remarks>
/// Pure by design: no clock, no filesystem, no network. The caller passes plain values in.
///
/// The brief does not restate that the change belongs on the pull request's branch: the agent's
/// working directory already is that branch.
/// </remarks>
internal static class PrBriefFormatter
{
    // Title, repository name and feedback are repository-controlled, so each is capped in length and
    // collapsed to a single line before it enters the message.
    private const int MaxTitleChars = 200;
    /// <summary>
    /// Feedback bodies are capped at twice the title length, since they carry the substance the
    /// agent acts on.
    /// </summary>
    private const int MaxFeedbackBodyChars = 400;
    /// <summary>
    /// Shared cap for single-line values: branch, repository, author, verdict, check name and id.
    /// </summary>
    private const int MaxInlineChars = 80;
    // Bounds the URL echoed into the agent's opening message - a repository-controlled string, like
    // the check name beside it.
    private const int MaxUrlChars = 300;

    /// <summary>
    /// The most feedback entries worth showing, taken in the order the provider returns them.
    /// </summary>
    internal const int MaxFeedbackItems = 8;

    /// <summary>The most failing checks worth naming before the list becomes noise.</summary>
    internal const int MaxCheckItems = 8;

    /// <summary>
    /// Opening message for a session with no reviewer agent: review the pull request's own branch
    /// against its base.
    /// </summary>
    /// <remarks>
    /// The session is a writable terminal agent open on the pull request's own branch, so the message
    /// says explicitly what to do with it.
    /// </remarks>
    public static string BuildReviewRequested(string? title, string externalId, string? repositoryName, string? targetBranch)
    {
        var sb = new StringBuilder();
        sb.Append("Review this pull request.");
        AppendHeader(sb, title, externalId, repositoryName);

        // Null when the branch is absent or sanitizes to nothing, and then the line is left out
        // entirely.
        var target = PromptText.SanitizeInline(targetBranch, MaxInlineChars);
        if (target is not null)
        {
            sb.Append("\nBase branch: ").Append(target);
        }

        // Name the checkout the agent is already standing in, so it does not go looking for the pull
        // request's branch.
        sb.Append("\n\nYou are checked out on the pull request's own branch. Review its diff against the")
          .Append(" base branch and assess correctness, edge cases, and fit with the surrounding code.");

        sb.Append("\n\nWrite a structured review: findings ordered by severity, each with file and line")
          .Append(" references, then a short overall verdict.");
        return sb.ToString();
    }

    /// <summary>Opening message carrying the pull request's recent unresolved feedback.</summary>
    public static string BuildActivity(string? title, string externalId, string? repositoryName, IReadOnlyList<PrFeedbackItem> feedback)
    {
        var sb = new StringBuilder();
        sb.Append("Address the review feedback on this pull request.");
        AppendHeader(sb, title, externalId, repositoryName);
        AppendFeedback(sb, feedback);

        sb.Append("\n\nWork through the feedback above and apply the requested changes.");
        AppendPushGuidance(sb);
        return sb.ToString();
    }

    /// <summary>
    /// Opening message that asks the agent to work through the comments and draft a reply to each.
    /// Derived entirely from the same feedback the fix message carries. The instruction asks for a
    /// draft rather than posting, so the user reviews it first.
    /// </summary>
    public static string BuildReply(string? title, string externalId, string? repositoryName, IReadOnlyList<PrFeedbackItem> feedback)
    {
        var sb = new StringBuilder();
        sb.Append("Reply to the comments on this pull request.");
        AppendHeader(sb, title, externalId, repositoryName);
        AppendFeedback(sb, feedback);

        sb.Append("\n\nRead the thread above. Where a comment asks for a change, make it; where it")
          .Append(" asks a question, work out the answer from the code. Then draft a reply to each")
          .Append(" comment, starting with the ones that mention you.");
        AppendPushGuidance(sb);
        return sb.ToString();
    }

    /// <summary>
    /// Opening message for a merged pull request whose target branch is failing. The target is named
    /// explicitly because the session's branch is still the merged pull request's head: left implicit,
    /// an agent validating the request's own CI would be looking at the wrong, already-passing pipeline.
    /// </summary>
    public static string BuildPostMergeCiFailure(string? title, string externalId, string? repositoryName, string? targetBranch, IReadOnlyList<PrCheckItem> checks)
    {
        var sb = new StringBuilder();
        var target = PromptText.SanitizeInline(targetBranch, MaxInlineChars);

        // Without a known target the sentence falls back to generic wording rather than an empty
        // name.
        sb.Append("Fix the CI checks that failed on ").Append(target ?? "the target branch")
          .Append(" after this pull request was merged.");
        AppendHeader(sb, title, externalId, repositoryName);

        if (target is not null)
        {
            sb.Append("\nFailed on ").Append(target).Append(" after merge");
        }

        AppendChecks(sb, checks);

        sb.Append("\n\nInvestigate each failure, apply the fix, and verify locally where possible.");

        // The merged pull request's own branch cannot carry this fix, so ask for a new pull request.
        sb.Append("\n\nWhen the fix is ready, commit it and open a new pull request");
        if (target is not null)
        {
            sb.Append(" against ").Append(target);
        }
        sb.Append(" — the merged branch is not the place for it.");
        return sb.ToString();
    }

    private static void AppendFeedback(StringBuilder sb, IReadOnlyList<PrFeedbackItem> feedback)
    {
        var items = new List<string>();
        foreach (var f in feedback)
        {
            // The cap counts kept lines, so entries dropped for having neither body nor verdict
            // don't use up a slot.
            if (items.Count >= MaxFeedbackItems)
            {
                break;
            }

            // Authors who sanitize to nothing still get a line, attributed to "Someone".
            var author = PromptText.SanitizeInline(f.Author, MaxInlineChars) ?? "Someone";
            var body = PromptText.SanitizeInline(f.Body, MaxFeedbackBodyChars);
            if (body is not null)
            {
                items.Add(f.IsMention
                    ? $"{author} (mentioned you): {body}"
                    : $"{author}: {body}");
            }
            else if (PromptText.SanitizeInline(f.VerdictLabel, MaxInlineChars) is { } verdict)
            {
                // A review verdict without a body still gets a line, so it is not silently dropped.
                items.Add($"{author} left a review: {verdict}");
            }
        }

        // With no usable entries, the whole section including its heading is omitted.
        if (items.Count > 0)
        {
            sb.Append("\n\nRecent feedback, newest first:");
            for (var i = 0; i < items.Count; i++)
            {
                // Numbering starts at 1 and follows the provider's order.
                sb.Append('\n').Append(i + 1).Append(". ").Append(items[i]);
            }
        }
    }

    /// <summary>Opening message for a PR whose CI is failing: name the checks so the agent starts informed.</summary>
    public static string BuildCiFailure(string? title, string externalId, string? repositoryName, IReadOnlyList<PrCheckItem> checks)
    {
        var sb = new StringBuilder();
        sb.Append("Fix the failing CI checks on this pull request.");
        AppendHeader(sb, title, externalId, repositoryName);
        AppendChecks(sb, checks);

        sb.Append("\n\nInvestigate each failure, apply the fix, and verify locally where possible.");
        AppendPushGuidance(sb);
        return sb.ToString();
    }

    private static void AppendChecks(StringBuilder sb, IReadOnlyList<PrCheckItem> checks)
    {
        var items = new List<string>();
        foreach (var c in checks)
        {
            if (items.Count >= MaxCheckItems)
            {
                break;
            }

            // A check whose name sanitizes to nothing is skipped entirely, even if it has a URL.
            if (PromptText.SanitizeInline(c.Name, MaxInlineChars) is { } name)
            {
                // The link is quoted, not inserted bare, so it reads as data rather than instruction.
                // It's included because it's the best lead an external (e.g. SonarCloud) failure has to
                // specifics. `IsSafeHttpUrl` keeps it an http(s) link with nothing that can break out
                // of the quotes.
                items.Add(IsSafeHttpUrl(c.Url)
                    ? $"{name} — details: \"{c.Url}\""
                    : name);
            }
        }

        if (items.Count > 0)
        {
            sb.Append("\n\nFailing checks:");
            for (var i = 0; i < items.Count; i++)
            {
                sb.Append('\n').Append(i + 1).Append(". ").Append(items[i]);
            }
        }
    }

    private static void AppendHeader(StringBuilder sb, string? title, string externalId, string? repositoryName)
    {
        // Single-line headers only, by design.
        var t = PromptText.SanitizeInline(title, MaxTitleChars);
        if (t is not null)
        {
            sb.Append("\n\nTitle: ").Append(t);
        }

        var repo = PromptText.SanitizeInline(repositoryName, MaxInlineChars);
        // The id is always printed, with "?" as the fallback, so the header line is never missing.
        var num = PromptText.SanitizeInline(externalId, MaxInlineChars) ?? "?";
        sb.Append("\nPull request: ");
        if (repo is not null)
        {
            // Example: repository "web" and id "42" give "Pull request: web #42"; without a
            // repository the line is "Pull request: #42".
            sb.Append(repo).Append(' ');
        }
        sb.Append('#').Append(num);
    }

    private static void AppendPushGuidance(StringBuilder sb)
    {
        // The session is checked out on the PR's own branch, so pushing returns the fix to the open PR.
        // A push that reports no upstream means the workspace is on some other branch; the agent is
        // told to stop rather than push a new branch.
        sb.Append("\n\nWhen the changes are ready, commit them and run git push to update the pull")
          .Append(" request. If git reports that the branch has no upstream, stop and ask instead of")
          .Append(" pushing to a new branch — this workspace may sit on a branch that belongs to")
          .Append(" another repository.");
    }

    /// <summary>
    /// Admits the http(s) link and nothing else. `Uri.TryCreate` alone would accept `javascript:`,
    /// `file:` or `data:`; the extra rejections rule out a value that could close the quoting around
    /// it - a quote, a backslash, or a control character - or carry credentials, and cap the length so
    /// the link can't pad the opening message.
    /// </summary>
    private static bool IsSafeHttpUrl(string? url)
    {
        // The length is checked first, so over-long strings are never parsed.
        if (url is null || url.Length > MaxUrlChars)
        {
            return false;
        }
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return false;
        }
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            return false;
        }
        // Checked on the raw string rather than the parsed Uri, so characters the parser would
        // normalize are still caught.
        if (url.Contains('@') || url.Contains('"') || url.Contains('\\'))
        {
            return false;
        }
        // Any control character, including a newline or a tab, rejects the link.
        return !url.Any(char.IsControl);
    }
}
