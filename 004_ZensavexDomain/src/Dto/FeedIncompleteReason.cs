/*
 * Reasons a feed is marked incomplete; NeverSignalled is zero, so an unset value reads as it.
 */
namespace Zensavex.Domain.Dto;

public enum FeedIncompleteReason
{
    NeverSignalled,
    NotConfigured,
    TransportFailure,
    Truncated,
    PartialItems
}
