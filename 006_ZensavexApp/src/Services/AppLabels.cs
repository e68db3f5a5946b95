namespace Zensavex.App.Services;

/// <summary>
/// Platform-specific UI labels for application-lifecycle actions (e.g. quit/close),
/// evaluated at runtime on each access.
/// </summary>
public static class AppLabels
{
    /// <summary>"Close" on Windows, "Quit" elsewhere (matches the macOS app menu convention).</summary>
    public static string QuitVerb => OperatingSystem.IsWindows() ? "Close" : "Quit";

    /// <summary>
    /// Progress verb shown while a force-terminate is in flight: "Closing" on Windows,
    /// "Quitting" elsewhere.
    /// </summary>
    public static string QuittingVerb => OperatingSystem.IsWindows() ? "Closing" : "Quitting";
}
