/*
 * Outcomes of a catalog fetch; Ok is zero, so an unset value reads as Ok.
 */
namespace Zensavex.Domain.Dto.Catalog;

public enum CatalogFetchOutcome
{
    Ok = 0,
    NotModified = 1,
    Offline = 2,
    HttpError = 3,
    ShapeChanged = 4,
    TooLarge = 5,
    TimedOut = 6,
    Refused = 7,
}
