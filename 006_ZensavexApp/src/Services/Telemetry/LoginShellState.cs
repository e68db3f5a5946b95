/*
 * Declares the four states a login shell can be in.
 */
namespace Zensavex.App.Services.Telemetry
{
    public enum LoginShellState
    {
        NotApplicable,
        Pending,
        Ready,
        Failed,
    }
}
