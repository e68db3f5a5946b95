// Stand-in for Microsoft.TeamFoundation.Core.WebApi (package Microsoft.TeamFoundationServer.Client,
// not served here): reading one project (_apis/projects/{id}) with its visibility.
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi;

namespace Microsoft.TeamFoundation.Core.WebApi
{
    public enum ProjectVisibility { Private = 0, Organization = 1, Public = 2, SystemPrivate = 3, Unchanged = -1 }

    public class TeamProjectReference
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public ProjectVisibility Visibility { get; set; }
    }

    public class TeamProject
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public ProjectVisibility Visibility { get; set; }
    }

    public class ProjectHttpClient : VssHttpClientBase
    {
        public ProjectHttpClient(Uri baseUrl, VssCredentials credentials) : base(baseUrl, credentials) { }

        public async Task<TeamProject> GetProject(string id, bool? includeCapabilities = null, bool includeHistory = false, object? userState = null) =>
            (await Rest.SendAsync<TeamProject>(HttpMethod.Get, "_apis/projects/" + VssRest.Seg(id), null, null, CancellationToken.None).ConfigureAwait(false))!;

        /// <summary>The organization's projects (GET _apis/projects), one page of up to <paramref name="top"/>.</summary>
        public Task<List<TeamProjectReference>> GetProjects(object? stateFilter = null, int? top = null, int? skip = null, object? userState = null) =>
            Rest.SendListAsync<TeamProjectReference>(HttpMethod.Get, "_apis/projects",
                new KeyValuePair<string, string?>[] { new("$top", top?.ToString()), new("$skip", skip?.ToString()) }, null, CancellationToken.None);
    }
}
