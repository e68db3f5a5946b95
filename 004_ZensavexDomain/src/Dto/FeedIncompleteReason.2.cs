/*
 * Reasons a feed may be incomplete; NeverSignalled is zero, the default value.
 */
namespace Zensavex.Domain.Dto;

public enum FeedIncompleteReason
{
    NeverSignalled = 0,
    NotConfigured = 1,
    TransportFailure = 2,
    Truncated = 3,
    PartialItems = 4,
}
