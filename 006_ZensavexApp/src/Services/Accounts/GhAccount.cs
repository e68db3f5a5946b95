using System.Text.Json;

namespace Zensavex.App.Services.Accounts;

// Written from its caller (CodeHostCliSignIn reads the active login per host from it).

/// <summary>One login the GitHub CLI holds, as <c>gh auth status --json hosts</c> lists it.</summary>
/// <param name="IsValid">The CLI's last check of the token succeeded (<c>state</c> is <c>success</c>).</param>
public sealed record GhAccount(string Host, string Login, bool IsActive, bool IsValid)
{
    /// <summary>
    /// Every login under <c>hosts</c> (<c>{"hosts":{"github.com":[{"host","login","active","state"}]}}</c>);
    /// text that is not that shape gives none.
    /// </summary>
    public static IReadOnlyList<GhAccount> ParseStatus(string json)
    {
        var accounts = new List<GhAccount>();
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("hosts", out var hosts)
                || hosts.ValueKind != JsonValueKind.Object)
            {
                return accounts;
            }
            foreach (var host in hosts.EnumerateObject())
            {
                if (host.Value.ValueKind != JsonValueKind.Array) continue;
                foreach (var entry in host.Value.EnumerateArray())
                {
                    if (entry.ValueKind != JsonValueKind.Object
                        || !entry.TryGetProperty("login", out var login) || login.ValueKind != JsonValueKind.String)
                    {
                        continue;
                    }
                    var name = entry.TryGetProperty("host", out var h) && h.ValueKind == JsonValueKind.String ? h.GetString()! : host.Name;
                    var active = entry.TryGetProperty("active", out var a) && a.ValueKind == JsonValueKind.True;
                    var valid = entry.TryGetProperty("state", out var s) && s.ValueKind == JsonValueKind.String
                        && string.Equals(s.GetString(), "success", StringComparison.Ordinal);
                    accounts.Add(new GhAccount(name, login.GetString()!, active, valid));
                }
            }
        }
        catch (JsonException)
        {
        }
        return accounts;
    }
}
