using System.Text.Json;
using Zensavex.Domain.Enums;
using Zensavex.Integrations.Providers;

namespace Zensavex.Application.Services;

// Helpers for working out which provider a project / repo feed belongs to, by looking at
// the git remote URLs.
internal static class PrRemoteUrlHelper
{
    // True when any remote in the (JSON) Remotes array points at the given provider. A repo
    // with no remote, or with remotes only on a different provider, yields false.
    public static bool HasRemoteMatchingProvider(string remotesJson, ProviderKind kind)
    {
        if (string.IsNullOrWhiteSpace(remotesJson)) return false;
        try
        {
            using var doc = JsonDocument.Parse(remotesJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return false;
            foreach (var r in doc.RootElement.EnumerateArray())
            {
                // A remote without a FetchUrl, or with an empty one, is skipped rather than ending
                // the search, so a later remote can still match.
                var url = r.TryGetProperty("FetchUrl", out var v) ? v.GetString() : null;
                if (string.IsNullOrWhiteSpace(url)) continue;
                if (IdentifyProvider(url) == kind) return true;
            }
            return false;
        }
        catch (JsonException) { return false; }
    }

    // True when the remote's Azure org matches the org configured on the account's base URL
    // (`dev.azure.com/{org}` or `{org}.visualstudio.com`). When either org can't be
    // determined, the check passes.
    public static bool AzureOrgMatches(string? remoteUrl, string? accountBaseUrl)
    {
        var repoOrg = AzureDevOpsRemoteUrlParser.TryParse(remoteUrl)?.Item1;
        var configOrg = AzureOrgFromBaseUrl(accountBaseUrl);
        // Only a definite mismatch fails; an unparsable remote or an account URL with no org lets
        // the repo through.
        if (string.IsNullOrWhiteSpace(repoOrg) || string.IsNullOrWhiteSpace(configOrg)) return true;
        return string.Equals(repoOrg, configOrg, StringComparison.OrdinalIgnoreCase);
    }

    internal static string? AzureOrgFromBaseUrl(string? baseUrl)
    {
        if (string.IsNullOrWhiteSpace(baseUrl)) return null;
        if (!Uri.TryCreate(baseUrl.Trim(), UriKind.Absolute, out var uri)) return null;
        // For `contoso.visualstudio.com` the org is the first host label, `contoso`; the path is
        // not consulted.
        if (uri.Host.EndsWith(".visualstudio.com", StringComparison.OrdinalIgnoreCase))
        {
            var org = uri.Host.Split('.')[0];
            return string.IsNullOrWhiteSpace(org) ? null : org;
        }
        var segs = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        return segs.Length == 0 ? null : Uri.UnescapeDataString(segs[^1]);
    }

    // Recognises the remote URL shapes GitHub, Azure DevOps and GitLab produce.
    public static ProviderKind? IdentifyProvider(string? remoteUrl)
    {
        if (string.IsNullOrWhiteSpace(remoteUrl)) return null;
        // Azure DevOps and GitLab parsers run first, and the first parser that accepts the URL
        // decides the provider.
        if (AzureDevOpsRemoteUrlParser.TryParse(remoteUrl) != null) return ProviderKind.AzureDevOps;
        // GitLab is checked before the github.com test.
        if (GitLabRemoteUrlParser.TryParse(remoteUrl) != null) return ProviderKind.GitLab;
        // The substring check keeps the GitHub parser from running on URLs that cannot be
        // github.com remotes.
        if (remoteUrl.Contains("github.com", StringComparison.OrdinalIgnoreCase))
        {
            if (GitHubRemoteUrlParser.TryParse(remoteUrl) != null) return ProviderKind.GitHub;
        }
        return null;
    }

    // The remote URL to use for identifying a repository: `origin` when there is one,
    // otherwise the first remote that has a fetch URL. Null when the repo has no remotes.
    public static string? PickRemoteUrl(string? remotesJson)
    {
        if (string.IsNullOrWhiteSpace(remotesJson)) return null;
        try
        {
            using var doc = JsonDocument.Parse(remotesJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return null;
            string? origin = null, any = null;
            foreach (var r in doc.RootElement.EnumerateArray())
            {
                var name = r.TryGetProperty("Name", out var n) ? n.GetString() : null;
                var url = r.TryGetProperty("FetchUrl", out var u) ? u.GetString() : null;
                if (string.IsNullOrWhiteSpace(url)) continue;
                // Remembers the first usable fetch URL as the fallback when no remote is named
                // `origin`.
                any ??= url;
                // Stops at the first `origin`, matched case-insensitively, so a later duplicate
                // name is ignored.
                if (string.Equals(name, "origin", StringComparison.OrdinalIgnoreCase)) { origin = url; break; }
            }
            return origin ?? any;
        }
        catch (JsonException) { return null; }
    }

    // The remote name to use for a repository: `origin` when there is one, otherwise the
    // first remote. Null when the repo has no remotes.
    public static string? PickRemoteName(string? remotesJson)
    {
        if (string.IsNullOrWhiteSpace(remotesJson)) return null;
        try
        {
            using var doc = JsonDocument.Parse(remotesJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return null;
            string? first = null;
            foreach (var r in doc.RootElement.EnumerateArray())
            {
                var name = r.TryGetProperty("Name", out var n) ? n.GetString() : null;
                // Unlike PickRemoteUrl, this looks only at names, so an `origin` with no fetch URL
                // can still be returned here.
                if (string.IsNullOrWhiteSpace(name)) continue;
                first ??= name;
                if (string.Equals(name, "origin", StringComparison.OrdinalIgnoreCase)) return name;
            }
            return first;
        }
        catch (JsonException) { return null; }
    }
}
