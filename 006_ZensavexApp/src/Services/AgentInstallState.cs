/*
 * Enumerates the install states reported for an agent tool, starting from Unknown.
 */
namespace Zensavex.App.Services;

public enum AgentInstallState
{
    Unknown,
    Installed,
    NotFound,
    Missing,
    NotWindows,
}
