/*
 * Holds one catalog entry as an immutable record; AgentCatalog.Read sets each property only after
 * vetting it, and list properties left unset stay empty rather than null.
 */
using System.Collections.Generic;

namespace Zensavex.App.Services;

/// <summary>
/// One entry of the agent catalog — an agent whose kind and tile come from Zensavex's
/// bundled agents.json.
/// </summary>
public sealed record CatalogAgent
{
    /// <summary>What the exit code of the sign-in status command means.</summary>
    public const string SignInStatusExitCodes = "0 = signed in, 1 = not signed in";

    /// <summary>
    /// Lowercase, 2 to 24 characters, not reserved, and unique within the catalog, so Find matches
    /// at most one entry.
    /// </summary>
    public required string Kind { get; init; }
    /// <summary>
    /// Trimmed; at most 40 characters before trimming.
    /// </summary>
    public required string Name { get; init; }
    public required string Executable { get; init; }
    public string? Vendor { get; init; }
    public string? Docs { get; init; }
    public string? InstallMac { get; init; }
    public string? InstallWindows { get; init; }
    public CatalogPromptStyle Prompt { get; init; } = CatalogPromptStyle.Typed;
    /// <summary>
    /// False only for the positional style when the entry's dashDash is JSON false.
    /// </summary>
    public bool PromptAfterDashDash { get; init; } = true;
    public string? PromptFlag { get; init; }
    public IReadOnlyList<string> PromptFlags { get; init; } = System.Array.Empty<string>();
    public IReadOnlyList<string> ValueFlags { get; init; } = System.Array.Empty<string>();
    public IReadOnlyList<string> Continue { get; init; } = System.Array.Empty<string>();
    /// <summary>
    /// Empty, or Executable followed by plain arguments.
    /// </summary>
    public IReadOnlyList<string> SignInStatus { get; init; } = System.Array.Empty<string>();
    public IReadOnlyList<string> SignIn { get; init; } = System.Array.Empty<string>();
    public IReadOnlyList<string> CredentialVariables { get; init; } = System.Array.Empty<string>();
    public IReadOnlyList<string> QuestionMarkers { get; init; } = System.Array.Empty<string>();
    public string? Icon { get; init; }
    public string? Color { get; init; }
    public string? Verified { get; init; }
}
