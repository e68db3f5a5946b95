using Zensavex.Domain.ValueObjects;

namespace Zensavex.Application.Services.ZensavexServer;

/// <summary>
/// The Zensavex account's user-facing copy, shared so every surface that explains it says
/// the same thing — and so a test can say it too.
/// </summary>
public static class ZensavexAccountCopy
{
    /// <summary>
    /// The surface that signs a server in, creates its account, and applies what it serves.
    /// It must agree with the Settings navigation item that selects and shows that surface.
    /// </summary>
    public const string SettingsPath = "Settings › Zensavex account";

    /// <summary>The surface that owns webhook receivers.</summary>
    public const string WebhooksPath = "Settings › Automation › Zensavex webhooks";

    /// <summary>How a sentence talks about this machine.</summary>
    public static string ThisMachine(bool isMac) => isMac ? "this Mac" : "this computer";

    /// <summary>
    /// Uses the running OS; the overload taking isMac lets callers and tests choose the wording
    /// explicitly.
    /// </summary>
    public static string ThisMachine() => ThisMachine(OperatingSystem.IsMacOS());

    /// <summary>The server's name inside a sentence.</summary>
    public static string ServerInSentence(ZensavexServerOrigin? origin)
        => origin is null ? "the Zensavex server" : ZensavexCloud.Is(origin) ? "Zensavex Cloud" : origin.Authority;

    /// <summary>The server's name where a sentence must not repeat the workspace's host.</summary>
    public static string ServerWithoutHost(ZensavexServerOrigin? origin, bool capitalize = false)
        => ZensavexCloud.Is(origin) ? "Zensavex Cloud"
            : capitalize ? "The Zensavex server" : "the Zensavex server";

    /// <summary>
    /// Why the account left this machine.
    /// </summary>
    public static string ParkedSentence(ZensavexAccountParkReason? reason, ZensavexServerOrigin? origin, bool isMac)
        => reason switch
        {
            ZensavexAccountParkReason.SessionEnded =>
                $"Your sign-in to {ServerInSentence(origin)} ended: it expired or was signed out from another device. Sign in again.",
            ZensavexAccountParkReason.TokenUnavailable =>
                $"Zensavex can no longer read your sign-in to {ServerInSentence(origin)} on {ThisMachine(isMac)}. Sign in again.",
            _ => $"Your sign-in to {ServerInSentence(origin)} ended. Sign in again.",
        };

    /// <summary>Why the account is currently unavailable, in a sentence.</summary>
    public static string UnavailableSentence(ZensavexAccountAvailability availability, bool isMac)
        => availability switch
        {
            ZensavexAccountAvailability.Newer =>
                $"A newer Zensavex keeps {ThisMachine(isMac)}'s Zensavex account. Update Zensavex.",
            ZensavexAccountAvailability.Corrupt => "Zensavex couldn't read its Zensavex account file. Sign in again.",
            ZensavexAccountAvailability.Unreadable => "Zensavex couldn't open its Zensavex account file just now. Try again later.",
            _ => string.Empty,
        };

    /// <summary>The copy that says the server needs a newer Zensavex.</summary>
    public static string UpdateSentence(ZensavexServerOrigin? origin)
        => (ZensavexCloud.Is(origin) ? "Zensavex Cloud" : origin is null ? "Your Zensavex server" : "Your Zensavex server (" + origin.Authority + ")")
            + " needs a newer Zensavex. Update Zensavex to keep using your Zensavex account.";
}
