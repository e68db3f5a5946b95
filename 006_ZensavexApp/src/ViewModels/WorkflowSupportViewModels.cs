using Zensavex.Application.Dto;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.App.ViewModels;

/// <summary>
/// A single row in the Inbox surface.
/// </summary>
public sealed record InboxItem(
    NavTone Tone,
    string Title,
    string Context,
    string Meta,
    string State,
    string Action,
    bool Primary);

/// <summary>
/// Parameters for starting a workspace for a repository.
/// </summary>
public sealed record StartWorkspaceRequest(
    Guid RepositoryId,
    string SeedPrompt,
    SourceIssueRef? SourceIssue = null,
    Guid? IssueId = null,
    PrCheckoutIntent? PrCheckout = null);

/// <summary>
/// A label/value fact.
/// </summary>
public sealed record InboxFact(string Label, string Value, bool Mono = false);
