namespace Zensavex.Application.Services.Automation.Setup;

// The reasoning effort an analyzer runs with. Only effort is stored — no token counts, costs,
// per-model tables, or metered-plan settings.
public interface ISetupAnalyzerEffort
{
    /// <summary>
    /// Returns the effort setting as a string; nothing else is stored.
    /// </summary>
    Task<string> ReadAsync(SetupAnalyzer analyzer, CancellationToken ct);
}
