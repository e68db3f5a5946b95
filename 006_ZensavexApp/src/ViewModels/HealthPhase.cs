/*
 * Declares three health phases: off, working or resting.
 */
namespace Zensavex.App.ViewModels;

public enum HealthPhase
{
    Off,
    Working,
    Resting
}
