using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Zensavex.Domain.Interfaces;

namespace Zensavex.Integrations.Providers;

/// <summary>
/// Lists the Azure DevOps organizations a signed-in identity belongs to.
/// </summary>
/// <remarks>
/// A personal access token is scoped to one organization, but an account may belong to several
/// and the interface offers one account per host. This reads the token's own directory, so every
/// organization the identity can reach becomes a candidate host.
/// </remarks>
internal sealed class AzureDevOpsOrganizationDirectory(IHttpClientFactory httpClientFactory) : IAzureDevOpsOrganizationDirectory
{
	internal const string ProfileUrl = "https://app.vssps.visualstudio.com/_apis/profile/profiles/me?api-version=7.1";
	internal const string AccountsUrl = "https://app.vssps.visualstudio.com/_apis/accounts?memberId={0}&api-version=7.1";

	/// <inheritdoc />
	public async Task<IReadOnlyList<string>> ListOrganizationUrlsAsync(string token, CancellationToken cancellationToken = default)
	{
		// A null, empty or whitespace token throws before any request is made.
		ArgumentException.ThrowIfNullOrWhiteSpace(token);

		using var http = httpClientFactory.CreateClient();
		// The timeout applies to each of the two requests separately.
		http.Timeout = TimeSpan.FromSeconds(20);

		using var profile = await GetAsync(http, ProfileUrl, token, cancellationToken).ConfigureAwait(false);
		// The profile's publicAlias serves as the member id for the accounts query; without it the
		// result is empty rather than an error.
		if (!profile.RootElement.TryGetProperty("publicAlias", out var aliasElement))
			return Array.Empty<string>();

		string? memberId = aliasElement.GetString();
		if (string.IsNullOrEmpty(memberId))
			return Array.Empty<string>();

		// The alias is escaped so it stays a single query value.
		string url = string.Format(CultureInfo.InvariantCulture, AccountsUrl, Uri.EscapeDataString(memberId));
		using var accounts = await GetAsync(http, url, token, cancellationToken).ConfigureAwait(false);
		return ReadOrganizationUrls(accounts.RootElement);
	}

	/// <summary>Pulls the organization URLs out of an Accounts response.</summary>
	/// <remarks>Account names containing a slash or a dot are skipped.</remarks>
	internal static IReadOnlyList<string> ReadOrganizationUrls(JsonElement root)
	{
		if (!root.TryGetProperty("value", out var values) || values.ValueKind != JsonValueKind.Array)
			return Array.Empty<string>();

		// The set drops names differing only in case and returns the URLs in sorted order.
		var urls = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var account in values.EnumerateArray())
		{
			if (account.ValueKind != JsonValueKind.Object || !account.TryGetProperty("accountName", out var nameElement))
				continue;

			string? name = nameElement.GetString();
			// Rejecting '/' and '.' keeps each name a single path segment under dev.azure.com.
			if (string.IsNullOrEmpty(name) || name.Contains('/') || name.Contains('.'))
				continue;

			urls.Add("https://dev.azure.com/" + name);
		}

		return urls.ToList();
	}

	private static async Task<JsonDocument> GetAsync(HttpClient http, string url, string token, CancellationToken cancellationToken)
	{
		using var request = new HttpRequestMessage(HttpMethod.Get, url);
		request.Headers.Authorization = AzureDevOpsProvider.IsEntraAccessToken(token)
			? new AuthenticationHeaderValue("Bearer", token)
			: new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(":" + token)));
		request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

		using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
		// Error statuses throw here, before the content check.
		response.EnsureSuccessStatusCode();

		// A sign-in page comes back with a success status, not 401.
		if (response.StatusCode is HttpStatusCode.NonAuthoritativeInformation
			|| response.Content.Headers.ContentType?.MediaType?.Contains("json", StringComparison.OrdinalIgnoreCase) != true)
		{
			throw new HttpRequestException("Azure DevOps refused the sign-in.", null, HttpStatusCode.Unauthorized);
		}

		var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
		return await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
	}
}
