using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

// The panel's machine-readable contract: every run action and event the editor palette offers.
// Each event's payload is described by the same structured info grammar the actions use.
public interface IRunCapabilityCatalog
{
    /// <summary>
    /// Everything the palette offers; anything absent here cannot be picked in the editor.
    /// </summary>
    IReadOnlyList<RunActionInfo> Actions();
    IReadOnlyList<RunEventInfo> Events();
}
