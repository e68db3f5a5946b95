namespace Zensavex.Application.Services.Automation.Model;

/// <summary>
/// None is the success value; the rest name why the call gave no usable answer.
/// </summary>
public enum HeadlessModelFailure
{
    None,
    CliMissing,
    NotLoggedIn,
    Timeout,
    BadOutput,
    Failed,
}

// A one-shot, non-interactive model call through an installed agent CLI.
public interface IHeadlessModel
{
    /// <summary>
    /// The engine a call would use now.
    /// </summary>
    string AvailableEngine { get; }
    IReadOnlyList<string> InstalledEngines { get; }

    /// <summary>
    /// One request, one response; a failure comes back as a HeadlessModelFailure, not a thrown
    /// error.
    /// </summary>
    Task<HeadlessModelResponse> AskAsync(HeadlessModelRequest request, CancellationToken ct);
}
