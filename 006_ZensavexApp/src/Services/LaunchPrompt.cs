namespace Zensavex.App.Services;

/// <summary>
/// A harness launch spec with its starting prompt already placed: either handed to the agent as
/// a launch argument (<see cref="ArgumentCommand"/>) or left as typed text for the owning
/// surface to inject. <c>Delivery</c> names the route: <c>none</c>, <c>argument</c> or
/// <c>typed(reason)</c>.
/// </summary>
public readonly record struct LaunchPrompt(
    string Command,
    string? Prompt,
    string? LaunchId,
    string Delivery)
{
    /// <summary>
    /// Set only on the argument route; the full command that hands the placed prompt to the agent
    /// at launch.
    /// </summary>
    public string? ArgumentCommand { get; init; }

    /// <summary>
    /// Whether typed text is followed by Enter once injected.
    /// </summary>
    public bool SubmitTypedPrompt { get; init; }
}
