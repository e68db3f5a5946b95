namespace Zensavex.App.Services;

/// <summary>What the user chose when the first session's check failed (Close is no choice).</summary>
public enum FirstLaunchCheckChoice
{
    /// <summary>Check the session again.</summary>
    TryAgain,
    /// <summary>Start a new session with another agent.</summary>
    StartOver,
    /// <summary>Open the project the session was made for.</summary>
    OpenProject,
}
