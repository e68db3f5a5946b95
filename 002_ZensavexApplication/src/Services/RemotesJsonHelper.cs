/*
 * Turns stored remotes JSON into GitRemote values with sanitized URLs, and checks without parsing
 * whether such text holds any remotes.
 */
using System.Text.Json;
using Zensavex.Domain.Dto;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Application.Services;

internal static class RemotesJsonHelper
{
    /// <summary>
    /// Case-insensitive matching lets JSON property names in any casing bind to GitRemote.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    public static IReadOnlyList<GitRemote> Deserialize(string? remotesJson)
    {
        if (string.IsNullOrWhiteSpace(remotesJson))
            return [];

        try
        {
            var dtos = JsonSerializer.Deserialize<List<GitRemote>>(remotesJson, Options);
            // Null entries are dropped. A missing FetchUrl becomes an empty string before it is
            // sanitized, while a null PushUrl stays null.
            return [.. (dtos ?? [])
                .Where(remote => remote is not null)
                .Select(remote => remote with
                {
                    FetchUrl = GitUrlSecurity.Sanitize(remote.FetchUrl ?? string.Empty),
                    PushUrl = remote.PushUrl is null ? null : GitUrlSecurity.Sanitize(remote.PushUrl)
                })];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// This checks the raw text only: null, blank or exactly "[]" mean no remotes, and any other
    /// text counts as having some, even if it is malformed.
    /// </summary>
    public static bool HasRemotes(string? remotesJson) =>
        !string.IsNullOrWhiteSpace(remotesJson) && remotesJson != "[]";
}
