namespace Zensavex.Domain.Dto;

/// <summary>
/// The host's request to the local birchd API (dial/ZENSAVEX_HOST/SPEC.md §2): the verb,
/// the endpoint URL, and an optional JSON body. Built by the pure endpoint catalog
/// (<c>ZensavexServerApi</c>) and sent by the IO host (<c>IZensavexServerApiClient</c>).
/// </summary>
public sealed record ZensavexServerApiRequest(
    string Method,
    Uri Url,
    string? JsonBody = null,
    TimeSpan? Timeout = null)
{
    /// <summary>
    /// Null leaves the content type unset; the record's equality and with-copies carry it like the
    /// positional members.
    /// </summary>
    public string? ContentType { get; init; }
}
