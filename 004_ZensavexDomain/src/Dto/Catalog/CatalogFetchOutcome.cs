namespace Zensavex.Domain.Dto.Catalog;

// Shared across both directory clients (and any later fetch). Adding outcomes:
// do it deliberately, the browser maps each one to a distinct message.
public enum CatalogFetchOutcome
{
    /// <summary>
    /// Ok is the default value. A zeroed outcome reads as success unless it is set explicitly.
    /// </summary>
    Ok,
    NotModified,
    Offline,
    HttpError,
    ShapeChanged,
    TooLarge,
    TimedOut,
    Refused
}
