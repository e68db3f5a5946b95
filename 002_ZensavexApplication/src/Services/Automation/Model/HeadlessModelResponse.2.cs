namespace Zensavex.Application.Services.Automation.Model;

/// <summary>
/// One stateless headless model reply: the engine's JSON, or a typed failure explaining why the
/// call produced nothing usable.
/// </summary>
/// <param name="Json">The JSON the engine returned (success case).</param>
/// <param name="Engine">A short label for the engine that answered.</param>
/// <param name="Failure">The typed failure when <paramref name="Json"/> is absent.</param>
/// <param name="Detail">An optional human-readable detail for the failure.</param>
public sealed record HeadlessModelResponse(
	string? Json,
	string? Engine,
	HeadlessModelFailure Failure,
	string? Detail);
