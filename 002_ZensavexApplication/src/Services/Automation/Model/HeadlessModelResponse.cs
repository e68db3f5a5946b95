/*
 * File: Zensavex.Application/Services/Automation/Model/HeadlessModelResponse.cs
 *
 * Purpose:
 *     Outcome of one headless model call.
 *
 * Responsibilities:
 *     - carry structured-output JSON plus classified failure, rather than
 *       exceptions, so the caller can record the exhaustion path.
 *
 * Key invariants / contracts:
 *     - Engine is the display pairing the caller already holds on the request,
 *       only a label.
 */
namespace Zensavex.Application.Services.Automation.Model;

/// <summary>Outcome of one headless model call.</summary>
/// <param name="Json">
/// Structured output; the caller still validates it against its semantic
/// schema.
/// </param>
/// <param name="Failure">
/// Classified failure, so callers can record a deterministic exhaustion path.
/// </param>
/// <param name="Engine">Display pairing. The backend supplies no model label.</param>
public sealed record HeadlessModelResponse(string? Json, string? Engine, HeadlessModelFailure Failure, string? Detail);
