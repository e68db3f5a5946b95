// Stand-in for Microsoft.TeamFoundation.WorkItemTracking.WebApi (package Microsoft.TeamFoundationServer.Client,
// not served here): a WIQL query, a batch read of work items, a work item type's states and a patch
// of one work item (_apis/wit/...).
using System.Text.Json;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;

namespace Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models
{
    public class Wiql
    {
        public string? Query { get; set; }
    }

    public class WorkItemReference
    {
        public int Id { get; set; }
        public string? Url { get; set; }
    }

    public class WorkItemQueryResult
    {
        public IEnumerable<WorkItemReference>? WorkItems { get; set; }
    }

    public class WorkItemRelation
    {
        public string? Rel { get; set; }
        public string? Url { get; set; }
    }

    public class WorkItem
    {
        public int? Id { get; set; }
        public string? Url { get; set; }
        /// <summary>
        /// Values are JsonElement in this stub, where the library's WorkItem.Fields is an
        /// IDictionary&lt;string, object&gt;.
        /// </summary>
        public IDictionary<string, JsonElement> Fields { get; set; } = new Dictionary<string, JsonElement>();
        public IList<WorkItemRelation>? Relations { get; set; }
    }

    public class WorkItemStateColor
    {
        public string? Name { get; set; }
        public string? Category { get; set; }
        public string? Color { get; set; }
    }
}

namespace Microsoft.TeamFoundation.WorkItemTracking.WebApi
{
    public class WorkItemTrackingHttpClient : VssHttpClientBase
    {
        public WorkItemTrackingHttpClient(Uri baseUrl, VssCredentials credentials) : base(baseUrl, credentials) { }

        public async Task<WorkItemQueryResult> QueryByWiqlAsync(Wiql wiql, bool? timePrecision = null, int? top = null, object? userState = null, CancellationToken cancellationToken = default) =>
            (await Rest.SendAsync<WorkItemQueryResult>(HttpMethod.Post, "_apis/wit/wiql",
                new KeyValuePair<string, string?>[] { new("$top", top?.ToString()) }, wiql, cancellationToken).ConfigureAwait(false))!;

        /// <summary>
        /// This stub ignores asOf, expand and errorPolicy, which the library sends along with the
        /// request.
        /// </summary>
        public Task<List<WorkItem>> GetWorkItemsAsync(IEnumerable<int> ids, IEnumerable<string>? fields = null, DateTime? asOf = null, object? expand = null, object? errorPolicy = null, object? userState = null, CancellationToken cancellationToken = default) =>
            Rest.SendListAsync<WorkItem>(HttpMethod.Get, "_apis/wit/workitems",
                new KeyValuePair<string, string?>[] { new("ids", string.Join(",", ids)), new("fields", fields is null ? null : string.Join(",", fields)) },
                null, cancellationToken);

        public async Task<WorkItem> GetWorkItemAsync(int id, IEnumerable<string>? fields = null, DateTime? asOf = null, object? expand = null, object? userState = null, CancellationToken cancellationToken = default) =>
            (await Rest.SendAsync<WorkItem>(HttpMethod.Get, $"_apis/wit/workitems/{id}",
                new KeyValuePair<string, string?>[] { new("fields", fields is null ? null : string.Join(",", fields)) }, null, cancellationToken).ConfigureAwait(false))!;

        public Task<List<WorkItemStateColor>> GetWorkItemTypeStatesAsync(string project, string type, object? userState = null, CancellationToken cancellationToken = default) =>
            Rest.SendListAsync<WorkItemStateColor>(HttpMethod.Get, $"{VssRest.Seg(project)}/_apis/wit/workitemtypes/{VssRest.Seg(type)}/states", null, null, cancellationToken);

        /// <summary>
        /// This stub ignores validateOnly, bypassRules, suppressNotifications and expand, unlike
        /// the library, which sends them as query parameters.
        /// </summary>
        public async Task<WorkItem> UpdateWorkItemAsync(JsonPatchDocument document, int id, bool? validateOnly = null, bool? bypassRules = null, bool? suppressNotifications = null, object? expand = null, object? userState = null, CancellationToken cancellationToken = default) =>
            (await Rest.SendAsync<WorkItem>(HttpMethod.Patch, $"_apis/wit/workitems/{id}", null, document.ToWire(), cancellationToken, "application/json-patch+json").ConfigureAwait(false))!;
    }
}

namespace Microsoft.VisualStudio.Services.WebApi.Patch
{
    public enum Operation { Add, Remove, Replace, Move, Copy, Test }
}

namespace Microsoft.VisualStudio.Services.WebApi.Patch.Json
{
    /// <summary>
    /// This stub lacks the library's From member, so a Move or Copy operation carries no source
    /// path.
    /// </summary>
    public class JsonPatchOperation
    {
        public Patch.Operation Operation { get; set; }
        public string? Path { get; set; }
        public object? Value { get; set; }
    }

    public class JsonPatchDocument : List<JsonPatchOperation>
    {
        internal object[] ToWire() => this.Select(o => (object)new Dictionary<string, object?>
        {
            ["op"] = o.Operation.ToString().ToLowerInvariant(),
            ["path"] = o.Path,
            ["value"] = o.Value,
        }).ToArray();
    }
}
