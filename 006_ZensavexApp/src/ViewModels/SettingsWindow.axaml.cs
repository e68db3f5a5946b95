/*
 * Holds searchable settings entries: Matches keeps an entry when every space-separated query token
 * appears, ignoring case, in its title, breadcrumb, description or keywords, and Rank orders hits,
 * lower meaning a closer title match.
 */
using System;
using System.Linq;

namespace Zensavex.App.ViewModels;

public sealed record SettingsSearchEntry(
    SettingsPane Pane,
    string Title,
    string Breadcrumb,
    string Anchor,
    string Keywords,
    bool WindowsOnly = false,
    bool? GitGlobalScope = null,
    bool RepositoryOnly = false,
    SettingsSearchGate Gate = SettingsSearchGate.None,
    string? Description = null,
    string? ProviderKey = null,
    Guid? AccountId = null)
{
    public static string[] Tokens(string query) =>
        query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    public bool Matches(string query)
    {
        var haystack = $"{Title} {Breadcrumb} {Description} {Keywords}";
        // An empty or blank query yields no tokens, so All returns true and every entry matches.
        return Tokens(query).All(token => haystack.Contains(token, StringComparison.OrdinalIgnoreCase));
    }

    public int Rank(string query)
    {
        var trimmed = query.Trim();
        if (Title.Equals(trimmed, StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        // A blank query returns 1 here for any non-empty title, since every string contains the
        // empty string.
        if (Title.Contains(trimmed, StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }

        var tokens = Tokens(trimmed);
        var titleMatches = tokens.Count(token => Title.Contains(token, StringComparison.OrdinalIgnoreCase));
        if (titleMatches == tokens.Length && titleMatches > 0)
        {
            return 2;
        }

        // For example, "dark theme" against Title "Theme" matches one of two tokens, giving 3.
        return titleMatches > 0 ? 3 : 4;
    }
}

public sealed record SettingsSearchAccount(
    string ProviderKey,
    Guid Id,
    string Name,
    string Credential);
