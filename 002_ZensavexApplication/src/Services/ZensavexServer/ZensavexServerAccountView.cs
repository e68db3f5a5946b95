using Zensavex.Domain;

namespace Zensavex.Application.Services.ZensavexServer;

/// <summary>
/// What the app shows about the server account: the sign-in phase, the
/// server it is signed in to, and the state the account panel needs.
/// </summary>
public sealed record ZensavexServerAccountView(
    ZensavexServerAccountPhase Phase,
    string? ServerAddress,
    string? ServerHost,
    string? ServerName,
    string? AccountName,
    bool DeviceKeyConfirmed,
    bool OffersTriggers,
    string? Problem
)
{
    /// <summary>The signed-out value. Shared so nothing has to build one
    /// of its own.</summary>
    public static readonly ZensavexServerAccountView SignedOut = new(
        ZensavexServerAccountPhase.SignedOut,
        ServerAddress: null, ServerHost: null, ServerName: null, AccountName: null,
        DeviceKeyConfirmed: false, OffersTriggers: false, Problem: null
    );

    // -- Everything the account panel shows, so it never has to reach
    //    past the projection. All optional, so a signed-out snapshot is
    //    still just <see cref="ZensavexServerAccountView.SignedOut"/> ------

    /// <summary>The signed-in account's handle.</summary>
    public string? UserName { get; init; }

    /// <summary>The signed-in account's email, when the server has one
    /// to give.</summary>
    public string? Email { get; init; }

    /// <summary>A hosted cloud server: the panel's sign-out line then
    /// names the hosted service rather than the self-hosted server.</summary>
    public bool IsZensavexCloud { get; init; }

    /// <summary>The name the panel shows for the server.</summary>
    public string? ServerLabel { get; init; }

    /// <summary>Which sign-in this is.</summary>
    public string? SessionId { get; init; }

    /// <summary>Why the account is parked while it is away; null when
    /// there is no reason to give.</summary>
    public ZensavexAccountParkReason? ParkReason { get; init; }

    /// <summary>Whether the account is available to this device.</summary>
    public ZensavexAccountAvailability Availability { get; init; }

    /// <summary>Whether the account needs the user's attention, and
    /// why.</summary>
    public ZensavexAccountAttention Attention { get; init; }

    /// <summary>The reason the device key failed when
    /// <see cref="ZensavexServerAccountView.DeviceKeyConfirmed"/> is false.</summary>
    public string? DeviceKeyProblem { get; init; }

    /// <summary>When the profile behind this was last fetched from the
    /// server.</summary>
    public DateTimeOffset? ProfileCheckedAt { get; init; }
}
