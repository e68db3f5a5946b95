using Zensavex.Domain.ValueObjects;

namespace Zensavex.App.Services;

/// The desktop app's external Zensavex links.
public static class ZensavexLinks
{
    /// The help-centre privacy page.
    public const string PrivacyUrl = "https://docs.sample-vendor.example/help/privacy/";

    /// The Zensavex-account section of the privacy page.
    public const string ZensavexAccountPrivacyUrl =
        PrivacyUrl + "#zensavex-account-and-zensavex-cloud";

    /// The profile page on the Zensavex cloud account's own server. Null when that address
    /// is not a valid origin.
    public static string? ManageAccountUrl(string? serverAddress)
    {
        // Null passes through unchanged when the address does not yield an origin.
        var origin = ZensavexServerOrigin.Of(serverAddress);
        return origin is null ? null : origin + "/settings/profile";
    }
}
