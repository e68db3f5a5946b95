namespace Zensavex.Domain.Dto;

/// <summary>
/// One actor on a pull request's terminal event (merge or decline): who acted and, when the
/// provider reports it, the event's timestamp.
///
/// <para><see cref="ExternalId"/> is the stable identity key — Bitbucket <c>account_id</c> /
/// GitHub <c>login</c> — matching the <c>pull_request_reviewers</c> contract. It may be null or
/// empty on a "no longer accessible" fallback where the provider redacts the account; a null key
/// must never match the viewer.</para>
/// </summary>
public record PrTerminalActor(
    string? ExternalId,
    string? Login,
    bool    IsMe,
    DateTimeOffset? At);
