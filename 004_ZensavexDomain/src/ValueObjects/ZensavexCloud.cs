using System.Diagnostics.CodeAnalysis;

namespace Zensavex.Domain.ValueObjects;

public static class ZensavexCloud
{
    /// <summary>The hosted Zensavex service.</summary>
    public const string Name = "Zensavex Cloud";

    /// <summary>What a server that is not Zensavex's own service is called once it is named for what it is.</summary>
    public const string SelfHosted = "Self-hosted";

    public const string Address = "https://app.cloud-service.example";

    /// <summary>
    /// Parsed once when the class is first used; an address that fails to parse throws here rather
    /// than at each comparison.
    /// </summary>
    public static ZensavexServerOrigin Origin { get; } = ZensavexServerOrigin.Of(Address)
        ?? throw new InvalidOperationException("The Zensavex Cloud address does not parse.");

    public static string Host => Origin.Authority;

    public static bool Is(ZensavexServerOrigin? origin) => origin is not null && origin == Origin;

    public static bool Is(string originOrUrl) => Is(ZensavexServerOrigin.Of(originOrUrl));

    /// <summary>
    /// The unambiguous name for a server: Zensavex's own service by its name, and any other server as
    /// self-hosted together with its address, so a user can tell Zensavex's own service apart from
    /// someone's alternative.
    /// </summary>
    public static string Describe(ZensavexServerOrigin? origin)
        => origin is null
            ? SelfHosted
            : Is(origin)
                ? Name
                : $"{SelfHosted} · {origin.Authority}";

    public static string Describe(string originOrUrl) => Describe(ZensavexServerOrigin.Of(originOrUrl));

    /// <summary>
    /// The name to keep for a server. Zensavex Cloud's own origin is always called by its name, and a
    /// name that claims to be Zensavex Cloud is dropped for any other origin, so that nobody can give
    /// their own server Zensavex's official name.
    /// </summary>
    public static string? NameOf(ZensavexServerOrigin? origin, string? displayName)
    {
        // Whitespace alone counts as no name, and null is returned so the caller keeps no name at
        // all.
        var name = displayName?.Trim();
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        // The origin decides before the name does, so Zensavex Cloud's own origin is never left
        // without its name.
        if (Is(origin))
        {
            return Name;
        }

        return ClaimsToBeZensavexCloud(name) ? null : name;
    }

    private static bool ClaimsToBeZensavexCloud(string name)
    {
        // Letters and digits only, lowercased, so "Zensavex-Cloud", "ZENSAVEX CLOUD" and "my
        // zensavex.cloud" all reduce to text containing "birchcloud".
        var canonical = new string([.. name.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant)]);
        return canonical.Contains("birchcloud", StringComparison.Ordinal);
    }
}
