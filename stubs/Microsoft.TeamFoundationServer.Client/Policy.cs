// Stand-in for Microsoft.TeamFoundation.Policy.WebApi (package Microsoft.TeamFoundationServer.Client,
// not served here): the policy evaluation records of a pull request and the configuration each
// enforces (_apis/policy/evaluations).
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi;

namespace Microsoft.TeamFoundation.Policy.WebApi
{
    public enum PolicyEvaluationStatus { Queued, Running, Approved, Rejected, NotApplicable, Broken }

    public class PolicyTypeRef
    {
        public Guid Id { get; set; }
        public string? DisplayName { get; set; }
    }

    public class PolicyConfiguration
    {
        public int Id { get; set; }
        public PolicyTypeRef? Type { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsBlocking { get; set; }
        public bool IsDeleted { get; set; }
    }

    public class PolicyEvaluationRecord
    {
        public string? EvaluationId { get; set; }
        public PolicyConfiguration? Configuration { get; set; }
        public PolicyEvaluationStatus? Status { get; set; }
    }

    /// <summary>
    /// GetPolicyEvaluationsAsync ignores top and skip in this stub, while the library sends them as
    /// $top and $skip.
    /// </summary>
    public class PolicyHttpClient : VssHttpClientBase
    {
        public PolicyHttpClient(Uri baseUrl, VssCredentials credentials) : base(baseUrl, credentials) { }

        /// <summary>The evaluations of one artifact, e.g. <c>vstfs:///CodeReview/CodeReviewId/{projectId}/{prId}</c>.</summary>
        public Task<List<PolicyEvaluationRecord>> GetPolicyEvaluationsAsync(string project, string artifactId, bool? includeNotApplicable = null, int? top = null, int? skip = null, object? userState = null, CancellationToken cancellationToken = default) =>
            Rest.SendListAsync<PolicyEvaluationRecord>(HttpMethod.Get, VssRest.Seg(project) + "/_apis/policy/evaluations",
                new KeyValuePair<string, string?>[] { new("artifactId", artifactId), new("includeNotApplicable", includeNotApplicable?.ToString().ToLowerInvariant()) },
                null, cancellationToken);
    }
}
