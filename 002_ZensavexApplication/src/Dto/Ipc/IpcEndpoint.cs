using System.Text.RegularExpressions;

namespace Zensavex.Application.Dto.Ipc;

/// <summary>
/// Resolves the per-user named-pipe endpoint name. The pipe name is derived
/// from the current OS user name so that each user gets their own pipe.
/// </summary>
public static class IpcEndpoint
{
    /// <summary>The base pipe name; the final name is suffixed/derived per-user.</summary>
    public const string DefaultBasePipeName = "zensavex";

    /// <summary>
    /// Builds the per-user pipe name. The name includes a sanitized user
    /// identifier so the pipe is specific to (and discoverable by) the current OS user.
    /// </summary>
    /// <param name="basePipeName">Optional base name; defaults to <see cref="DefaultBasePipeName"/>.</param>
    public static string ResolvePipeName(string? basePipeName = null)
    {
        // Null, empty or whitespace-only input falls back to "zensavex".
        string basePart = string.IsNullOrWhiteSpace(basePipeName) ? DefaultBasePipeName : basePipeName!;
        string userPart = Environment.UserName ?? "default";
        // Both parts are sanitized separately, so the joining hyphen is the only separator added.
        return Sanitize(basePart) + "-" + Sanitize(userPart);
    }

    /// <summary>
    /// Lowercases, then maps every char outside a-z, 0-9, underscore and hyphen to underscore, e.g.
    /// "Jane Doe" becomes "jane_doe".
    /// </summary>
    private static string Sanitize(string value)
    {
        // Named pipe names must avoid characters that are awkward in a pipe path.
        return Regex.Replace(value.ToLowerInvariant(), "[^a-z0-9_-]", "_");
    }
}
