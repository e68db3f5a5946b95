/*
 * Streams an Azure DevOps repository's active pull requests and the user's assigned work items as
 * async sequences, reporting feed completeness through a FeedStatus. Missing configuration ends a
 * feed early with an incomplete mark rather than an exception. Pull requests are paged over one
 * connection and mapped as they arrive.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Interfaces;
using Microsoft.TeamFoundation.SourceControl.WebApi;
using Microsoft.VisualStudio.Services.WebApi;

namespace Zensavex.Integrations.Providers;

public partial class AzureDevOpsProvider : IProvider
{
    public async IAsyncEnumerable<PrDto> ListUnmergedPrsAsync(
        string token, string baseUrl, string remoteUrl, ProviderUser me,
        FeedStatus feedStatus, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(feedStatus);
        // A blank organization URL is treated as a configuration gap: the feed is marked
        // incomplete and yields nothing.
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            feedStatus.MarkIncomplete(FeedIncompleteReason.NotConfigured,
                "no Azure DevOps organization URL configured");
            yield break;
        }

        var remote = AzureDevOpsRemoteUrlParser.TryParse(remoteUrl);
        if (remote is null)
        {
            feedStatus.MarkIncomplete(FeedIncompleteReason.NotConfigured,
                $"'{remoteUrl}' is not an Azure DevOps remote");
            yield break;
        }
        var (organization, project, repository) = remote.Value;

        // Disposed when enumeration ends or is abandoned, so the connection spans every page
        // request.
        using var connection = CreateConnection(baseUrl, token);
        var gitClient = await connection.GetClientAsync<GitHttpClient>(cancellationToken).ConfigureAwait(false);

        // PullRequestStatus.Active = open.
        var criteria = new GitPullRequestSearchCriteria { Status = PullRequestStatus.Active };
        const int pageSize = 100;
        // Offset paging: with 250 open pull requests the requests use skip 0, 100 and 200, and the
        // third returns 50, a short page that stops the loop. With exactly 200, a third request
        // comes back empty and the empty-page check stops it.
        var skip = 0;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var page = await gitClient.GetPullRequestsAsync(
                    project, repository, criteria, maxCommentLength: null, skip: skip, top: pageSize,
                    userState: null, cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            if (page is null || page.Count == 0) break;
            foreach (var pr in page)
            {
                cancellationToken.ThrowIfCancellationRequested();
                yield return Map(pr, project, repository, baseUrl, me, remoteUrl, false);
            }
            if (page.Count < pageSize) break;
            skip += pageSize;
        }
        // Reached only after the last page, so cancellation or a failed request leaves the feed
        // not marked complete.
        feedStatus.MarkComplete();
    }

    public async IAsyncEnumerable<IssueDto> ListAssignedIssuesAsync(
        string token, string baseUrl, FeedStatus feedStatus,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        ArgumentNullException.ThrowIfNull(feedStatus);
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            feedStatus.MarkIncomplete(FeedIncompleteReason.NotConfigured,
                "no Azure DevOps organization URL configured");
            yield break;
        }

        // The whole result is awaited before the first item is yielded, and this method never
        // marks the status complete itself.
        foreach (var issue in await FetchAssignedWorkItemsAsync(token, baseUrl, feedStatus, cancellationToken)
            .ConfigureAwait(false))
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return issue;
        }
    }
}
