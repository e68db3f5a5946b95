/*
 * Immutable value-equal record holding an activation path and optional tab key.
 */
namespace Zensavex.App.ViewModels;

/// <summary>
/// TabKey stays null when a caller passes only the path.
/// </summary>
public sealed record AgentSessionActivation(string ActivatePath, string? TabKey = null);
