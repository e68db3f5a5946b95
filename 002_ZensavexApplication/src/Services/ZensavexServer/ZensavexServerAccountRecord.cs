using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services.ZensavexServer;

/// <summary>
/// One durable signed-in ZensavexServer account, identified by its OIDC issuer + subject —
/// the same (iss, sub) pair ZensavexServer uses as its cross-service identity.
/// </summary>
public readonly record struct ZensavexAccountIdentity(
    string Issuer,
    string AccountId,
    string SessionId,
    ZensavexServerAccountState State);

/// <summary>
/// What the client keeps for one persisted ZensavexServer account.
/// </summary>
public sealed record ZensavexServerAccountRecord
{
    /// <summary>
    /// The user's server, normalised. Together with <see cref="Issuer"/> +
    /// <see cref="AccountId"/> it names the account durably.
    /// </summary>
    public required string Origin { get; init; }

    /// <summary>OIDC issuer half of the account identity.</summary>
    public required string Issuer { get; init; }

    /// <summary>OIDC subject half of the account identity, the durable per-server id.</summary>
    public required string AccountId { get; init; }

    /// <summary>ZensavexServer session id.</summary>
    public required string SessionId { get; init; }

    /// <summary>Server implementation display name from discovery, if the server supplied one.</summary>
    public string? ServerName { get; init; }

    /// <summary>Server process instance id.</summary>
    public string? InstanceId { get; init; }

    /// <summary>Human-readable account name, when the provider/server supplied one.</summary>
    public string? UserName { get; init; }

    /// <summary>Human-readable account email, when the provider/server supplied one.</summary>
    public string? Email { get; init; }

    /// <summary>UTC timestamp when this client local account context was last established.</summary>
    public required System.DateTimeOffset SignedInAt { get; init; }

    /// <summary>The lifecycle state for this already-scoped account context.</summary>
    public ZensavexServerAccountState State { get; init; }

    /// <summary>Public key id whose private half was confirmed registered with this account.</summary>
    public string? DeviceKeyId { get; init; }

    /// <summary>UTC timestamp when the server confirmed the device key registration, if it has.</summary>
    public System.DateTimeOffset? DeviceKeyConfirmedAt { get; init; }

    /// <summary>Whether the server has confirmed this device's key for the session.</summary>
    [JsonIgnore]
    public bool IsDeviceKeyConfirmed => DeviceKeyConfirmedAt is not null;

    /// <summary>Features advertised by the server at the time this account context was created.</summary>
    public IReadOnlyList<string> Features { get; init; } = [];

    /// <summary>Why a parked account is parked. Not written when null.</summary>
    [JsonConverter(typeof(LenientParkReasonConverter))]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ZensavexAccountParkReason? ParkReason { get; init; }

    /// <summary>
    /// When the server profile was last fetched and this record reconciled against it. Not written
    /// when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public System.DateTimeOffset? ProfileCheckedAt { get; init; }

    /// <summary>A field this client build does not understand, kept verbatim so an older client cannot wipe it.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Unknown { get; init; }

    /// <summary>
    /// Both secret keys take Issuer, AccountId and SessionId, so a new sign-in session gets its own
    /// slots and a change to any of the three leaves the old stored secrets unreachable through
    /// this record. Only the last string separates the refresh token from the device key.
    /// </summary>
    [JsonIgnore]
    public ZensavexServerSecretKey RefreshTokenKey => new(Issuer, AccountId, SessionId, "refresh-token");
    /// <summary>
    /// Shares the refresh token's identity triple and differs only in its final part, so the two
    /// secrets of one session never collide.
    /// </summary>
    [JsonIgnore]
    public ZensavexServerSecretKey DeviceKeySlot => new(Issuer, AccountId, SessionId, "device-key");
    /// <summary>
    /// Feature names match ordinally and case-sensitively, so "Triggers" in the list does not
    /// count. An empty list, which is the default when the field is absent, means false.
    /// </summary>
    [JsonIgnore]
    public bool OffersTriggers =>
        Features.Contains("triggers", System.StringComparer.Ordinal);

    /// <summary>The durable identity of this record, without its cached details.</summary>
    [JsonIgnore]
    public ZensavexAccountIdentity Identity =>
        new(Issuer, AccountId, SessionId, State);
}

/// <summary>
/// How usable a server account currently is: the availability of its origin together with the
/// durable record known for it, if any.
/// </summary>
/// <param name="Availability">Whether the origin can currently be signed in at all.</param>
/// <param name="Record">The durable record, when one is known for this origin.</param>
public sealed record ZensavexAccountStanding(ZensavexAccountAvailability Availability, ZensavexServerAccountRecord? Record = null)
{
    /// <summary>Nothing known about this server at all.</summary>
    public static readonly ZensavexAccountStanding None = new(ZensavexAccountAvailability.Available, Record: null);

    /// <summary>True when the origin is available.</summary>
    public bool IsAvailable => Availability == ZensavexAccountAvailability.Available;

    /// <summary>
    /// The record when the origin is available and the record is in the valid state, otherwise null.
    /// </summary>
    public ZensavexServerAccountRecord? SignedIn =>
        IsAvailable && Record is { State: ZensavexServerAccountState.SignedIn } ? Record : null;

    /// <summary>True when the origin is available but has no signed-in record.</summary>
    public bool IsSignedOut => IsAvailable && SignedIn is null;
}

/// <summary>
/// An unauthenticated hint about which account a ZensavexServer is hosting. It is deliberately not
/// persistable account identity.
/// </summary>
public sealed record ZensavexAccountPeek(
    string Origin,
    string? AccountId,
    string? UserName,
    string? Email,
    string? ServerName);
