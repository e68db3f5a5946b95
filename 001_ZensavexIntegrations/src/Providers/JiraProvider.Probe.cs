using System.Net.Http.Headers;
using System.Text.Json;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;
using Microsoft.Extensions.Logging;

namespace Zensavex.Integrations.Providers;

/// <summary>
/// The credential-free deployment probe the account dialog runs before any account exists.
/// </summary>
public partial class JiraProvider : IJiraDeploymentProbe
{
    public async Task<JiraDeploymentKind?> DetectAsync(string siteUrl, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(siteUrl);
        try
        {
            using var probe = NewHttpClient();
            probe.BaseAddress = new Uri(siteUrl.TrimEnd('/') + "/");
            probe.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            using var response = await probe.GetAsync("rest/api/2/serverInfo", cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;

            using var info = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            // An answer without Jira's own fields is something other than Jira.
            if (info.RootElement.ValueKind != JsonValueKind.Object
                || !info.RootElement.TryGetProperty("deploymentType", out var type)
                || type.ValueKind != JsonValueKind.String)
                return null;
            return string.Equals(type.GetString(), "Cloud", StringComparison.OrdinalIgnoreCase)
                ? JiraDeploymentKind.Cloud
                : JiraDeploymentKind.SelfHosted;
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or TaskCanceledException or UriFormatException)
        {
            if (cancellationToken.IsCancellationRequested) throw;
            _logger.LogDebug("Jira deployment probe of {Site} had no answer: {Error}", siteUrl, e.GetType().Name);
            return null;
        }
    }
}
