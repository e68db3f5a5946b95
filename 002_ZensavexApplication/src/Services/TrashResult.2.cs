/*
 * Pairs a trash outcome with an optional path and error, both null by default.
 */
namespace Zensavex.Application.Services;

public sealed record TrashResult(TrashOutcome Outcome, string? TrashedPath = null, string? Error = null);
