namespace Zensavex.Domain.Dto;

/// <summary>
/// One delivery to an operator's endpoint, self-contained so dispatch needs nothing else (ADR-0009).
/// </summary>
/// <param name="Url">The operator's endpoint.</param>
/// <param name="Network">Whose outbound network carries the request.</param>
/// <param name="Headers">Headers beyond the content type, including any secret.</param>
/// <param name="Body">The payload; the caller serializes it once.</param>
/// <param name="Timeout">How long to wait before deeming the delivery timed out.</param>
public sealed record WebhookCallbackRequest(
    Uri Url,
    WebhookCallbackNetwork Network,
    IReadOnlyList<KeyValuePair<string, string>> Headers,
    ReadOnlyMemory<byte> Body,
    TimeSpan Timeout)
{
    /// <summary>
    /// Prints only the endpoint's host and the network, keeping any query string or
    /// userinfo, which an operator may place credentials or secrets in, out of logs and
    /// diagnostics.
    /// </summary>
    /// <returns>The host and the network.</returns>
    public override string ToString()
        => $"WebhookCallbackRequest {{ {Url.Host}, {Network} }}";
}
