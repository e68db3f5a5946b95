using Zensavex.App.Services;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Normalises an Antigravity tab's Zensavex-owned status reports into <see cref="Zensavex.Application.Services.AgentStatusEvent"/>s.
/// </summary>
internal sealed class AntigravityTabStatus : ProgramStatusTabStatus
{
    /// <summary>
    /// Uses the shared Zensavex-owned status contract under the "antigravity" agent kind, with
    /// Antigravity tab session ids.
    /// </summary>
    public AntigravityTabStatus()
        : base("antigravity", AiHarness.AntigravityTabSessionId)
    {
    }
}
