namespace Zensavex.Application.Dto;

using Zensavex.Domain.Enums;

/// <summary>
/// The per-account outcome detail of a poller sync pass: which account failed
/// and why, so the sync trigger page can name the broken account instead of
/// leaving a lone red dot with no explanation.
///
/// Only failed accounts are carried — healthy accounts are implied by absence,
/// keeping the result cheap on a ten-plus account install that syncs every
/// minute. The identity fields mirror <c>AccountHealthSnapshot</c> (display
/// name + base url) so a bound failure has the same label the health banners
/// use.
/// </summary>
public sealed record AccountSyncFailure(
    Guid AccountId,
    ProviderKind Provider,
    string DisplayName,
    string BaseUrl,
    string Message);
