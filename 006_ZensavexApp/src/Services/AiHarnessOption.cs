namespace Zensavex.App.Services;

/// <summary>
/// An AI coding harness the user can pick to drive the right-hand panel.
/// Kind reuses the <see cref="AgentStatusEvent.AgentKind"/> taxonomy
/// ("claude", "codex", …); DisplayName is shown in the launcher strip.
/// </summary>
public sealed record AiHarnessOption(
    string Kind,
    string DisplayName,
    string BaseCommand,
    AgentStatusSource Status = AgentStatusSource.None,
    CatalogAgent? Catalog = null)
{
    /// <summary>
    /// True for harnesses whose status tracking needs the Zensavex CLI on the PATH.
    /// </summary>
    public bool StatusNeedsZensavexOnPath => Kind is "claude" or "codex";
}
