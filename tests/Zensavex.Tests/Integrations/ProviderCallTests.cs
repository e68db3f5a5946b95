/*
 * Calls each provider the way the program wires them. Services builds a container with
 * AddZensavexIntegrations, and Provider picks the one registered IProvider of a kind. Each test
 * starts a LoopbackHttpServer whose handler answers only the paths that provider should request
 * and returns 404 for the rest. The tests then check the mapped DTOs and, through the server's
 * Requests queue, the request lines and Authorization headers that went out. A FeedStatus passed
 * to a feed reports whether reading reached its end.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;
using Zensavex.Integrations;

namespace Zensavex.Tests.Integrations;

/// <summary>
/// Provider calls as the program wires them (AddZensavexIntegrations), each against a listener on
/// 127.0.0.1 that stands in for the host.
/// </summary>
public sealed class ProviderCallTests
{
    private static ServiceProvider Services() =>
        new ServiceCollection().AddLogging().AddZensavexIntegrations().BuildServiceProvider();

    /// <summary>
    /// Single throws when no provider, or more than one, is registered for the kind, so a wiring
    /// change fails here rather than quietly picking one.
    /// </summary>
    private static IProvider Provider(ServiceProvider sp, ProviderKind kind) =>
        sp.GetServices<IProvider>().Single(p => p.Kind == kind);

    /// <summary>
    /// The signed-in user. Its first value, 42, is the id that the author and requested-reviewer
    /// ids in the GitHub data are matched against.
    /// </summary>
    private static readonly ProviderUser Me = new("42", "me", null, "Me");

    [Fact]
    public async Task GitHub_open_pull_requests_keep_the_users_own_and_those_asking_for_their_review()
    {
        // Three open pull requests. Number 1 is authored by id 42. Number 2 is by another user,
        // names 42 as a requested reviewer and is a draft. Number 3 is neither, so only the first
        // two are expected back.
        const string pulls = """
        [
          {"number": 1, "state": "open", "title": "Mine", "body": "b", "html_url": "https://gh.test/o/r/pull/1", "draft": false, "merged": false,
           "user": {"id": 42, "login": "me"}, "requested_reviewers": [],
           "head": {"ref": "feature", "sha": "aaa"}, "base": {"ref": "main", "sha": "bbb"}},
          {"number": 2, "state": "open", "title": "Asks me", "html_url": "https://gh.test/o/r/pull/2", "draft": true, "merged": false,
           "user": {"id": 7, "login": "other"}, "requested_reviewers": [{"id": 42, "login": "me"}],
           "head": {"ref": "fix", "sha": "ccc"}, "base": {"ref": "main", "sha": "bbb"}},
          {"number": 3, "state": "open", "title": "Not mine", "html_url": "https://gh.test/o/r/pull/3", "draft": false, "merged": false,
           "user": {"id": 7, "login": "other"}, "requested_reviewers": [],
           "head": {"ref": "x", "sha": "ddd"}, "base": {"ref": "main", "sha": "bbb"}}
        ]
        """;
        // Only the repository's pulls path answers. The owner and repo segments come from the
        // clone URL, whose own host is not contacted. The provider adds the /api/v3 prefix to the
        // bare base URL.
        using var server = new LoopbackHttpServer(r => r.Url!.AbsolutePath == "/api/v3/repos/o/r/pulls" ? (200, pulls) : (404, "{}"));
        using var sp = Services();
        var github = Provider(sp, ProviderKind.GitHub);
        var feed = new FeedStatus();

        var prs = new List<PrDto>();
        await foreach (var pr in github.ListOpenPrsAsync("tok", server.BaseUrl, Me, "https://gh.test/o/r.git", feed))
            prs.Add(pr);

        Assert.Equal(["1", "2"], prs.Select(p => p.ExternalId));
        Assert.True(prs[0].AuthorIsMe);
        Assert.Equal(("feature", "main", "aaa"), (prs[0].SourceBranch, prs[0].TargetBranch, prs[0].SourceSha));
        Assert.True(prs[1].ReviewerIsMe);
        // The draft flag turns an open pull request into the Draft state.
        Assert.Equal(PullRequestState.Draft, prs[1].State);
        // The feed was read to its end, so FeedStatus reports it complete.
        Assert.True(feed.IsComplete);
        // Every request used the Token scheme with the given token.
        Assert.All(server.Requests, r => Assert.Equal("Token tok", r.Authorization));
    }

    [Fact]
    public async Task Jira_issue_pages_in_the_comments_its_answer_did_not_embed()
    {
        // The issue answer embeds only two of its three comments (total 3, maxResults 2), so the
        // third can only come from the separate comment route.
        const string issue = """
        {"id": "10001", "key": "ABC-1", "fields": {
          "summary": "Broken", "description": "Steps", "labels": ["bug"],
          "status": {"id": "3", "name": "In Progress", "statusCategory": {"key": "indeterminate"}},
          "issuetype": {"id": "1", "name": "Bug", "subtask": false},
          "project": {"key": "ABC", "name": "Alpha"},
          "created": "2026-01-02T10:00:00.000+0000", "updated": "2026-01-03T10:00:00.000+0000",
          "comment": {"total": 3, "startAt": 0, "maxResults": 2, "comments": [
            {"id": "1", "author": {"name": "ann", "displayName": "Ann"}, "body": "first", "created": "2026-01-02T11:00:00.000+0000"},
            {"id": "2", "author": {"name": "bob", "displayName": "Bob"}, "body": "second", "created": "2026-01-02T12:00:00.000+0000"}]}},
         "changelog": {"total": 0, "histories": []}}
        """;
        // The comment list is read again from the start.
        const string all = """
        {"total": 3, "startAt": 0, "comments": [
          {"id": "1", "author": {"name": "ann", "displayName": "Ann"}, "body": "first", "created": "2026-01-02T11:00:00.000+0000"},
          {"id": "2", "author": {"name": "bob", "displayName": "Bob"}, "body": "second", "created": "2026-01-02T12:00:00.000+0000"},
          {"id": "3", "author": {"name": "cy", "displayName": "Cy"}, "body": "third", "created": "2026-01-02T13:00:00.000+0000"}]}
        """;
        // The comment route answers only when startAt is 0. A client that continued from the
        // second embedded comment would get a 404. This also pins that the list is read again from
        // the start.
        using var server = new LoopbackHttpServer(r => r.Url!.AbsolutePath switch
        {
            "/rest/api/2/serverInfo" => (200, """{"deploymentType": "Server", "version": "9.12.0"}"""),
            "/rest/api/2/issue/ABC-1" => (200, issue),
            "/rest/api/2/issue/ABC-1/comment" when r.QueryString["startAt"] == "0" => (200, all),
            _ => (404, """{"errorMessages": ["not here"]}"""),
        });
        using var sp = Services();
        var jira = sp.GetRequiredService<IIssueTrackerAutomation>();

        // The composite token holds a user part before the colon and the token after it.
        var detail = await jira.GetIssueAsync("me@x.test:pat", server.BaseUrl, "ABC-1", IssueReadOptions.Everything);

        Assert.Equal(("ABC-1", "10001", "Broken"), (detail.Key, detail.Id, detail.Summary));
        Assert.Equal(["first", "second", "third"], detail.Comments.Select(c => c.Body));
        // The browse link is built from the base URL and the key.
        Assert.Equal(server.BaseUrl + "/browse/ABC-1", detail.Url);
        // The Server takes the token part of the composite as a Bearer token.
        Assert.Contains(server.Requests, r => r.Line.StartsWith("GET /rest/api/2/issue/ABC-1?", StringComparison.Ordinal) && r.Authorization == "Bearer pat");
    }

    [Fact]
    public async Task Jira_feed_of_a_site_under_a_context_path_reads_every_page_of_a_server_that_caps_the_page_size()
    {
        // The Server answers two issues a page whatever maxResults asks, three in all.
        static string Page(bool second) => second
            ? """{"total": 3, "startAt": 2, "maxResults": 2, "issues": [{"key": "ABC-3", "fields": {"summary": "c"}}]}"""
            : """{"total": 3, "startAt": 0, "maxResults": 2, "issues": [{"key": "ABC-1", "fields": {"summary": "a"}}, {"key": "ABC-2", "fields": {"summary": "b"}}]}""";
        // The search handler picks the page from the request body. A body containing startAt 2
        // gets the last issue; anything else gets the first two. A client that stepped startAt by
        // its own requested page size would receive the first page again and duplicate ABC-1 and
        // ABC-2.
        using var server = new LoopbackHttpServer(r => r.Url!.AbsolutePath switch
        {
            "/jira/rest/api/2/serverInfo" => (200, """{"deploymentType": "Server", "version": "9.12.0"}"""),
            "/jira/rest/api/2/search" => (200, Page(new StreamReader(r.InputStream).ReadToEnd().Contains("\"startAt\":2"))),
            _ => (404, """{"errorMessages": ["not here"]}"""),
        });
        using var sp = Services();
        var feed = new FeedStatus();

        var keys = new List<string>();
        // The base URL carries the /jira context path that every route above includes, so the
        // client must keep it when it appends /rest/api/2.
        await foreach (var issue in Provider(sp, ProviderKind.Jira).ListAssignedIssuesAsync("me@x.test:pat", server.BaseUrl + "/jira", Me, feed))
            keys.Add(issue.ExternalId);

        Assert.Equal(["ABC-1", "ABC-2", "ABC-3"], keys);
        Assert.True(feed.IsComplete);
    }

    [Fact]
    public async Task Azure_DevOps_pull_request_is_read_from_the_organization_url_and_mapped()
    {
        // A completed pull request. createdBy matches the user passed as me, closedBy is another
        // user, the branch names carry refs/heads/, and the only reviewer vote is from a third id.
        const string pr = """
        {"pullRequestId": 7, "status": "completed", "title": "Add thing", "description": "<p>Does <b>it</b></p>",
         "createdBy": {"id": "11111111-1111-1111-1111-111111111111", "uniqueName": "me@x.test"},
         "closedBy": {"id": "22222222-2222-2222-2222-222222222222", "uniqueName": "boss@x.test"},
         "closedDate": "2026-02-01T09:00:00Z", "creationDate": "2026-01-31T09:00:00Z",
         "sourceRefName": "refs/heads/feature/x", "targetRefName": "refs/heads/main", "isDraft": false,
         "mergeStatus": "succeeded",
         "lastMergeSourceCommit": {"commitId": "abc123"}, "lastMergeCommit": {"commitId": "def456"},
         "reviewers": [{"id": "33333333-3333-3333-3333-333333333333", "vote": 10}]}
        """;
        // The organization comes from the /org on the base URL. The project, repository and id are
        // read from the _git clone URL, whose dev.azure.com host is not where the request goes.
        using var server = new LoopbackHttpServer(r => r.Url!.AbsolutePath == "/org/proj/_apis/git/repositories/repo/pullrequests/7" ? (200, pr) : (404, """{"message": "no"}"""));
        using var sp = Services();
        var ado = Provider(sp, ProviderKind.AzureDevOps);
        var me = new ProviderUser("11111111-1111-1111-1111-111111111111", "me@x.test", "me@x.test", "Me");

        var dto = await ado.GetPrByIdAsync("pat", server.BaseUrl + "/org", me, "https://dev.azure.com/org/proj/_git/repo", "7");

        Assert.NotNull(dto);
        // completed together with a succeeded merge status reads as Merged.
        Assert.Equal(PullRequestState.Merged, dto.State);
        // Branch names lose their refs/heads/ prefix. The source sha comes from
        // lastMergeSourceCommit and the merge commit from lastMergeCommit.
        Assert.Equal(("feature/x", "main", "abc123", "def456"), (dto.SourceBranch, dto.TargetBranch, dto.SourceSha, dto.MergeCommitSha));
        Assert.True(dto.AuthorIsMe);
        // The single reviewer's id differs from me, so a vote alone does not make the user a
        // reviewer here.
        Assert.False(dto.ReviewerIsMe);
        // The closedBy user becomes the terminal actor, named by its uniqueName.
        Assert.Equal("boss@x.test", dto.TerminalActor?.Login);
        // The web link is rebuilt on the organization base URL, not on the clone URL's host.
        Assert.Equal(server.BaseUrl + "/org/proj/_git/repo/pullrequest/7", dto.ExternalUrl);
        var request = Assert.Single(server.Requests);
        Assert.Contains("api-version=7.1", request.Line);
        // The PAT goes out as Basic credentials: the base64 of a colon followed by the PAT, which
        // is an empty user name.
        Assert.Equal("Basic " + Convert.ToBase64String("\u003Apat"u8.ToArray()), request.Authorization);
    }

    [Fact]
    public async Task Azure_DevOps_pull_request_another_repository_holds_reads_as_none()
    {
        // Every path answers 404 with an Azure DevOps not-found message.
        using var server = new LoopbackHttpServer(_ => (404, """{"message": "TF401180: The requested pull request was not found."}"""));
        using var sp = Services();
        var ado = Provider(sp, ProviderKind.AzureDevOps);

        // The not-found answer yields null instead of an exception, so an id that belongs to
        // another repository simply reads as absent.
        var dto = await ado.GetPrByIdAsync("pat", server.BaseUrl + "/org", Me, "https://dev.azure.com/org/proj/_git/repo", "7");

        Assert.Null(dto);
    }
}
