using Zensavex.Domain.Enums;

namespace Zensavex.Application.Dto;

/// <summary>
/// A provider account whose pull could not be read: the account is still enabled but its data did not
/// arrive, and the cause of that missing data is reported rather than dropped silently. The failure is scoped to the
/// account, so a caller can carry the remaining accounts' results rather than turning a partial read
/// into the whole operation's failure.
/// </summary>
public sealed record AccountSyncFailure(Guid AccountId, ProviderKind Provider, string DisplayName, string BaseUrl, string Message);
