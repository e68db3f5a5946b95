namespace Zensavex.Domain.Dto;

/// <summary>
/// Result of <c>CreatePrAsync</c>/<c>UpdatePrAsync</c>. <see cref="ExternalUrl"/> is the stable web
/// link to the PR (e.g. <c>https://github.com/o/r/pull/42</c>) that Zensavex shows for "open in
/// browser"; this may be distinct from the provider's API URL.
/// </summary>
public record PrWriteResult(
    string ExternalId,
    string ExternalUrl);
