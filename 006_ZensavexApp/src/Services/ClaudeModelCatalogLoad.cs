namespace Zensavex.App.Services;

/// <summary>
/// The outcome of loading the model catalogue. A load that failed keeps the
/// bundled lists and carries the reason for the log.
/// </summary>
/// <param name="Catalog">The catalogue taken into effect, or null when none was.</param>
/// <param name="Path">The file that was read, or null when none was.</param>
/// <param name="FailureReason">Why a catalogue that should have been there was not, or null when a miss is normal.</param>
public sealed record ClaudeModelCatalogLoad(
    ClaudeModelCatalog? Catalog,
    string? Path,
    string? FailureReason);
