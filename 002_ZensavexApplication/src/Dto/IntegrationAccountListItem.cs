/*
 * Holds one integration account's summary as an immutable positional record for listing.
 */
using System;
using Zensavex.Domain.Enums;

namespace Zensavex.Application.Dto;

/// <summary>
/// The last three members default to null, so callers may leave them out.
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
    System.Collections.Generic.IReadOnlyList<string>? MissingScopes = null,
    string? LinkedVia = null,
    string? UserLogin = null);
