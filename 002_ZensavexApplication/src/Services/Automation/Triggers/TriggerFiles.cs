using System.Text.RegularExpressions;

using Zensavex.Application.Services.Automation.Runs;
using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services.Automation.Triggers;

/// <summary>
/// Where the trigger stores keep their files: one folder per signed-in account under the store's root,
/// <c>&lt;root&gt;/&lt;issuer id&gt;/&lt;account id&gt;/</c> (the issuer hashed the way the secret store names it),
/// and one <c>&lt;delivery id&gt;.json</c> per delivery in it. Every segment is checked, so no name leaves the root.
/// </summary>
internal static partial class TriggerFiles
{
    /// <summary>An account id the server issues: letters, digits, '_' and '-', 1–64 of them.</summary>
    public static bool IsAccountId(string? accountId) => accountId is not null && AccountId().IsMatch(accountId);

    /// <summary>The issuer's and the account's path segments; throws when the account id is not one.</summary>
    public static (string Issuer, string Account) Segments(string issuer, string accountId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(issuer);
        if (!IsAccountId(accountId))
        {
            throw new ArgumentException("Not an account id.", nameof(accountId));
        }

        return (ZensavexServerSecretKey.IssuerIdOf(issuer), accountId);
    }

    /// <summary>The folder of one account's files.</summary>
    public static string AccountFolder(string root, string issuer, string accountId)
    {
        var (issuerSegment, accountSegment) = Segments(issuer, accountId);
        return Path.Combine(root, issuerSegment, accountSegment);
    }

    /// <summary>The file of one delivery; the delivery id is a canonical UUID.</summary>
    public static string DeliveryFile(string root, string issuer, string accountId, string deliveryId)
    {
        if (!ExternalTriggers.IsCanonicalUuid(deliveryId))
        {
            throw new ArgumentException("A delivery id is a canonical lowercase UUID.", nameof(deliveryId));
        }

        return Path.Combine(AccountFolder(root, issuer, accountId), deliveryId + ".json");
    }

    /// <summary>Creates a private folder, which must be the root or lie under it.</summary>
    public static void CreatePrivateDirectory(string root, string? folder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        var fullRoot = Path.GetFullPath(root);
        var full = Path.GetFullPath(folder);
        var comparison = OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        if (!string.Equals(full, fullRoot, comparison)
            && !full.StartsWith(fullRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, comparison))
        {
            throw new ArgumentException("The folder is not under the trigger store's root.", nameof(folder));
        }

        RunFiles.CreatePrivateDirectory(full);
    }

    [GeneratedRegex("^[A-Za-z0-9_-]{1,64}$")]
    private static partial Regex AccountId();
}
