namespace Zensavex.Domain.Dto.Catalog;

/// <summary>
/// The result of a catalog fetch - the typed value on success, or the outcome and detail behind a failed fetch.
/// </summary>
/// <param name="Outcome">
/// How the fetch ended.
/// </param>
/// <param name="Value">
/// The fetched value when <paramref name="Outcome"/> is <see cref="CatalogFetchOutcome.Ok"/>.
/// </param>
/// <param name="Detail">
/// The failure detail - an error message, a status code - when the fetch did not succeed.
/// </param>
/// <param name="ETag">
/// The response's entity tag, when one was returned, for subsequent conditional reads.
/// </param>
/// <typeparam name="T">
/// The fetched catalog type.
/// </typeparam>
public sealed record CatalogFetch<T>(
    CatalogFetchOutcome Outcome,
    T? Value,
    string? Detail = null,
    string? ETag = null)
{
    /// <summary>
    /// Gets a value indicating whether the fetch returned a parsed catalog.
    /// </summary>
    public bool IsOk =>
        this.Outcome == CatalogFetchOutcome.Ok;

    /// <summary>
    /// Creates a successful fetch result.
    /// </summary>
    /// <param name="value">
    /// The parsed catalog.
    /// </param>
    /// <param name="etag">
    /// The response's entity tag.
    /// </param>
    /// <returns>
    /// A <see cref="CatalogFetchOutcome.Ok"/> result.
    /// </returns>
    public static CatalogFetch<T> Ok(T value, string? etag = null) =>
        new CatalogFetch<T>(CatalogFetchOutcome.Ok, value, ETag: etag);

    /// <summary>
    /// Creates a failed fetch result.
    /// </summary>
    /// <param name="outcome">
    /// The failure kind - not <see cref="CatalogFetchOutcome.Ok"/>.
    /// </param>
    /// <param name="detail">
    /// The failure detail.
    /// </param>
    /// <returns>
    /// A result carrying the outcome and no value.
    /// </returns>
    public static CatalogFetch<T> Fail(CatalogFetchOutcome outcome, string? detail = null) =>
        new CatalogFetch<T>(outcome, default, Detail: detail);
}
