namespace Zensavex.Application.Services.ZensavexServer;

public sealed partial class ZensavexServerAccountService
{
    /// <summary>Signed in, on a server that offers triggers, with this device's key confirmed.</summary>
    bool IZensavexServerConnection.SignedInForBindings =>
        Standing.SignedIn is { OffersTriggers: true, IsDeviceKeyConfirmed: true };
}
