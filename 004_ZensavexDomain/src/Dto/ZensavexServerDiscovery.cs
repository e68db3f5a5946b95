namespace Zensavex.Domain.Dto;

/// <summary>
/// Company-level discovery metadata at
/// <c>/v1/birchlut/server-discovery</c> (ADR 0107): how Zensavex desktop reaches
/// the Zensavex Server API and which desktop OAuth client to use. The desktop
/// binds discovery to the origin the admin configured — the advertised API
/// base must share it (enforced at configuration). Identity providers and
/// redirect hosts are advertised, never trusted: auth stays
/// provider-specific AuthKit.
/// </summary>
public sealed record ZensavexServerDiscovery(
    string? Product,
    string? Issuer,
    string? ApiBaseUrl,
    IReadOnlyList<string>? ApiVersions,
    IReadOnlyList<string>? Features,
    string? DisplayName,
    string? InstanceId,
    string? MinDesktopVersion,
    ZensavexServerDesktopClient? Desktop);

/// <summary>The advertised desktop OAuth client.</summary>
public sealed record ZensavexServerDesktopClient(
    string? ClientId,
    IReadOnlyList<string>? RedirectHosts,
    string? RedirectPath);
