using Zensavex.Domain.Enums;

namespace Zensavex.Application.Dto;

/// <summary>
/// Sidebar-row projection for an <see cref="Zensavex.Domain.Entities.IntegrationAccount"/>.
/// Excludes the soft-delete fields and the credential plumbing — the sidebar
/// only renders display + connection status, never the credential itself.
/// </summary>
public record IntegrationAccountListItem(
    Guid Id,
    ProviderKind Provider,
    string DisplayName,
    string BaseUrl,
    string UserExternalId,
    string? UserEmail,
    IntegrationAccountStatus Status,
    DateTime CreatedAt,
    DateTime? LastVerifiedAt,
    IReadOnlyList<string>? MissingScopes = null);
