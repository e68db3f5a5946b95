namespace Zensavex.Application.Services.Diagnostics;

/// <summary>
/// A snapshot of the running application: build identity, install channel, framework versions.
/// </summary>
/// <param name="Version">The application's version.</param>
/// <param name="BuildCommit">The commit the build was cut from.</param>
/// <param name="Rid">The host runtime identifier, e.g. <c>win-arm64</c>.</param>
/// <param name="IsDebugBuild">True for debug builds.</param>
/// <param name="IsSigned">Whether signature verification passed; null while unknown.</param>
/// <param name="InstallLocation">Where the app runs from.</param>
/// <param name="AvaloniaVersion">The loaded Avalonia version.</param>
public sealed record AppFacts(
    string Version,
    string BuildCommit,
    string Rid,
    bool IsDebugBuild,
    bool? IsSigned,
    string InstallLocation,
    string AvaloniaVersion);
