namespace Zensavex.Domain.Dto;

/// <summary>
/// The daemon's redirect to a request-scoped loopback awaiter (SPEC.md §2): the browser,
/// Steam OpenID, or the sign-in/sign-up page landing on a provider-scoped redirect. The
/// pure catalog (<c>ZensavexServerApi</c>) decodes the path and query (including the
/// percent-decode) into one of these.
/// </summary>
public sealed record LoopbackCallback(
    string Path,
    IReadOnlyList<KeyValuePair<string, string>> Parameters);
