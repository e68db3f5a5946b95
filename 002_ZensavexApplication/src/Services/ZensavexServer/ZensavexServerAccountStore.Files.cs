using System.Text.Json;
using Zensavex.Application.Services.Automation.Runs;
using Microsoft.Extensions.Logging;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Interfaces;

namespace Zensavex.Application.Services.ZensavexServer;

public sealed partial class ZensavexServerAccountStore
{
    /// <summary>The store the app registers: the record under the data folder's automation root.</summary>
    public ZensavexServerAccountStore(IAppPaths paths, IFolderFileSystem fileSystem, ILogger? logger, string fileName = FileName)
        : this(RootOf((paths ?? throw new ArgumentNullException(nameof(paths))).DataRoot), fileSystem, logger, fileName)
    {
    }

    /// <summary>
    /// Deletes a file if it is there. A failure is logged and swallowed, or thrown when
    /// <paramref name="throwOnFailure"/> asks for it.
    /// </summary>
    private bool TryDeleteFile(string path, bool throwOnFailure = false)
    {
        try
        {
            File.Delete(path);
            return true;
        }
        catch (Exception ex) when (!throwOnFailure && ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogDebug("Could not delete a Zensavex account file ({Error})", ex.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// The two secret slots a set-aside record names — its refresh token's and its device key's —
    /// read field by field, since a set-aside record is one that failed to parse whole. Null when
    /// the file doesn't name a complete sign-in.
    /// </summary>
    private static (ZensavexServerSecretKey Refresh, ZensavexServerSecretKey DeviceKey)? SlotsNamedIn(string path)
    {
        try
        {
            var bytes = RunFiles.ReadAllBytes(path, MaxFileBytes);
            if (bytes is null) return null;
            using var document = JsonDocument.Parse(bytes);
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || Member(document.RootElement, nameof(Stored.Account)) is not { ValueKind: JsonValueKind.Object } account
                || TextOf(account, "issuer") is not { } issuer
                || TextOf(account, "accountId") is not { } accountId
                || TextOf(account, "sessionId") is not { } sessionId)
            {
                return null;
            }

            return (new ZensavexServerSecretKey(issuer, accountId, sessionId, ZensavexServerSecretKey.RefreshTokenPurpose),
                new ZensavexServerSecretKey(issuer, accountId, sessionId, ZensavexServerSecretKey.DeviceKeyPurpose));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            return null;
        }
    }
}
