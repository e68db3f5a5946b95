namespace Zensavex.App.ViewModels;

/// <summary>
/// Detected status facts for the onboarding flow's create-settings step.
/// </summary>
public sealed record OnboardingCreateStatusFacts(
    bool CodexPluginInstalled,
    IReadOnlyDictionary<string, bool> ClaudeStatusByConfigDir)
{
    /// <summary>
    /// Nothing detected: the plugin is reported as not installed and the status map is empty.
    /// </summary>
    public static OnboardingCreateStatusFacts Unknown { get; } = new(
        CodexPluginInstalled: false,
        ClaudeStatusByConfigDir: new Dictionary<string, bool>());
}
