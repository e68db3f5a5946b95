/*
 * Checks how the IProviderFailureClassifier registered by AddZensavexIntegrations turns exceptions
 * into an account sync problem kind, with an optional retry wait. The exceptions come from
 * Octokit, the Azure DevOps client, NGitLab and the program's own provider code. It also checks
 * which exceptions the classifier leaves as null. GitHubResponse builds the Octokit response that
 * RateLimitExceededException reads its limit headers from.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi;
using Microsoft.VisualStudio.Services.WebApi.Exceptions;
using Octokit;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Exceptions;
using Zensavex.Domain.Interfaces;
using Zensavex.Integrations;

namespace Zensavex.Tests.Integrations;

/// <summary>The failure classifier's branches, as the program registers it.</summary>
public sealed class ProviderFailureClassifierTests
{
    /// <summary>
    /// Resolved once for the class, so every test uses the same registered instance.
    /// </summary>
    private static readonly IProviderFailureClassifier Classifier =
        new ServiceCollection().AddLogging().AddZensavexIntegrations().BuildServiceProvider()
            .GetRequiredService<IProviderFailureClassifier>();

    private sealed class GitHubResponse(HttpStatusCode status, Dictionary<string, string> headers) : IResponse
    {
        public object Body => "{\"message\":\"no\"}";
        public IReadOnlyDictionary<string, string> Headers => headers;
        /// <summary>
        /// The RateLimit is built from the same header dictionary, so the reset time in those
        /// headers reaches the exception.
        /// </summary>
        public ApiInfo ApiInfo => new(new Dictionary<string, Uri>(), [], [], "", new RateLimit(headers), TimeSpan.Zero);
        public HttpStatusCode StatusCode => status;
        public string ContentType => "application/json";
    }

    [Fact]
    public void GitHub_rate_limit_is_a_rate_limit_with_its_reset_wait_not_a_restricted_account()
    {
        // Reset ten minutes ahead in Unix seconds. The 9 to 11 minute range below allows for
        // whole-second rounding and time passing before Classify runs.
        var reset = DateTimeOffset.UtcNow.AddMinutes(10).ToUnixTimeSeconds();
        var limited = new RateLimitExceededException(new GitHubResponse(HttpStatusCode.Forbidden, new Dictionary<string, string>
        {
            ["X-RateLimit-Limit"] = "5000",
            ["X-RateLimit-Remaining"] = "0",
            ["X-RateLimit-Reset"] = reset.ToString(System.Globalization.CultureInfo.InvariantCulture),
        }));

        var failure = Classifier.Classify(limited);

        // A 403 with zero remaining requests must come back as a rate limit with a wait, not as a
        // refused account.
        Assert.Equal(AccountSyncProblemKind.RateLimited, failure?.Kind);
        Assert.InRange(failure!.RetryAfter!.Value, TimeSpan.FromMinutes(9), TimeSpan.FromMinutes(11));
    }

    [Fact]
    public void A_rate_limit_whose_wait_has_passed_reports_no_wait()
    {
        // A wait five seconds in the past gives no RetryAfter rather than a negative span.
        var failure = Classifier.Classify(new ProviderRateLimitedException("slow down", TimeSpan.FromSeconds(-5)));

        Assert.Equal(AccountSyncProblemKind.RateLimited, failure?.Kind);
        Assert.Null(failure!.RetryAfter);
    }

    [Fact]
    public void Azure_DevOps_throttling_keeps_the_wait_it_names()
    {
        // Retry 90 seconds ahead. The 80 to 91 second range covers time passing before the
        // classifier reads the clock.
        var throttled = new ClientRequestThrottledException("throttled") { RetryAfterDateTime = DateTime.UtcNow.AddSeconds(90) };

        var failure = Classifier.Classify(throttled);

        Assert.Equal(AccountSyncProblemKind.RateLimited, failure?.Kind);
        Assert.InRange(failure!.RetryAfter!.Value, TimeSpan.FromSeconds(80), TimeSpan.FromSeconds(91));
    }

    [Fact]
    public void A_refused_token_inside_a_single_inner_aggregate_is_still_a_refused_token()
    {
        // The 401 sits two aggregate levels deep, so the classifier must unwrap nested aggregates
        // that each hold a single inner exception.
        var failure = Classifier.Classify(new AggregateException(new AggregateException(new VssUnauthorizedException("401"))));

        Assert.Equal(AccountSyncProblemKind.TokenRefused, failure?.Kind);
    }

    [Fact]
    public void A_refused_read_is_no_access_and_names_its_resource()
    {
        // A read refused with status 403 keeps the resource it was reading, so the problem can say
        // what was not reachable.
        var failure = Classifier.Classify(new ProviderReadException("forbidden", 403) { Resource = "project ABC" });

        Assert.Equal(AccountSyncProblemKind.NoAccess, failure?.Kind);
        Assert.Equal("project ABC", failure!.Resource);
    }

    [Fact]
    public void Other_statuses_and_errors_stay_unclassified()
    {
        // An Azure DevOps 404, a GitLab 500 and a plain programming error each map to no problem
        // kind.
        Assert.Null(Classifier.Classify(new VssServiceResponseException(HttpStatusCode.NotFound, "gone", null)));
        Assert.Null(Classifier.Classify(new NGitLab.GitLabException("boom") { StatusCode = HttpStatusCode.InternalServerError }));
        Assert.Null(Classifier.Classify(new InvalidOperationException("bug")));
    }
}
