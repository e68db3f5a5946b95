namespace Zensavex.Domain.Dto;

/// <summary>
/// One provider-side workflow status surfaced to the picker.
/// </summary>
/// <param name="Id">
/// Provider-native status handle (e.g. ADO's <c>System.State</c> string,
/// GitHub's <c>ProjectV2SingleSelectField.Option.Id</c>) or, for GitHub native issue
/// state, the literal string <c>"open"</c> / <c>"closed"</c>.
/// </param>
/// <param name="DisplayName">
/// Human-facing label rendered in the picker.
/// </param>
/// <param name="GroupLabel">
/// Optional group header label for the picker.
/// </param>
/// <param name="Token">
/// Optional cross-provider equivalence token identifying the canonical state this status
/// maps to, or <see langword="null"/> when the provider has no such mapping.
/// </param>
public sealed record IssueStatusOption(
    string Id,
    string DisplayName,
    string? GroupLabel = null,
    string? Token = null);
