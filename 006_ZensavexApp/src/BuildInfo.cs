using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Avalonia;
using Zensavex.Platform.MacOS;
using Zensavex.Application.Services.Diagnostics;

namespace Zensavex.App;

/// <summary>
/// Build provenance of the running copy: version, commit, runtime,
/// install location and build flags.
/// </summary>
internal static class BuildInfo
{
    /// <summary>Display version: InformationalVersion up to but not including '+', falling back to the assembly version.</summary>
    public static string Version { get; } = ReadVersion();

    /// <summary>The runtime identifier reported by the runtime, e.g. win-x64 or osx-arm64.</summary>
    public static string RuntimeIdentifier => RuntimeInformation.RuntimeIdentifier;

    public static string OperatingSystemFamily =>
        OperatingSystem.IsWindows() ? "Windows"
            : OperatingSystem.IsMacOS() ? "macOS"
            : OperatingSystem.IsLinux() ? "Linux"
            : "Unknown";

    /// <summary>The OS version at runtime.</summary>
    public static string OperatingSystemVersion => Environment.OSVersion.Version.ToString();

    /// <summary>The installed-copy facts carried by problem reports, computed once.</summary>
    public static AppFacts AppFacts => LazyAppFacts.Value;

    private static readonly Lazy<AppFacts> LazyAppFacts = new(() =>
    {
        string version = Version;
        string? commit = ReadBuildCommit();
        // Only "win" or "osx" can result, so Linux is also reported as osx; the architecture is
        // either arm64 or x64, and any other architecture shows as x64.
        string rid = (OperatingSystem.IsWindows() ? "win" : "osx") +
            (RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "-arm64" : "-x64");
        bool debugBuild = IsDebugBuild;
        // Null off macOS, so reports tell "not applicable" apart from "not enforced".
        bool? runtimeEnforced = OperatingSystem.IsMacOS() ? MacPeerCodeVerifier.IsEnforced : null;
        string installLocation = ClassifyInstallLocation(AppContext.BaseDirectory);

        return new AppFacts(
            version,
            commit,
            rid,
            debugBuild,
            runtimeEnforced,
            installLocation,
            ReadVersionOf(typeof(Avalonia.Application).Assembly));
    });

    private static string? ReadBuildCommit()
    {
        string? informational = typeof(BuildInfo).Assembly
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        int plus = informational?.IndexOf('+') ?? -1;
        // Everything after the first '+', for example "1.4.0+abc123" gives "abc123"; null when
        // there is no '+'.
        return plus >= 0 ? informational![(plus + 1)..] : null;
    }

    /// <summary>Classifies where the running copy lives. Only well-known locations
    /// are named, never the raw path, which may contain the user name.</summary>
    internal static string ClassifyInstallLocation(string baseDirectory)
    {
        // GetFolderPath returns an empty string when the folder is unknown, which is why each
        // prefix check first tests Length.
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        if (baseDirectory.StartsWith("/Applications/", StringComparison.Ordinal))
        {
            return "applications";
        }

        // A trailing '/' is appended so that a sibling such as "~/ApplicationsOld" does not match.
        if (home.Length > 0 && baseDirectory.StartsWith(
            Path.Combine(home, "Applications") + "/", StringComparison.Ordinal))
        {
            return "user-applications";
        }

        // Windows paths are case-insensitive, so this check ignores case, unlike the macOS ones.
        if (OperatingSystem.IsWindows() && localAppData.Length > 0 &&
            baseDirectory.StartsWith(localAppData.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
        {
            return "local-app-data";
        }

        return "other";
    }

    /// <summary>Display version of the given assembly: its informational version
    /// without the '+' suffix, falling back to the assembly version.</summary>
    private static string ReadVersionOf(Assembly assembly)
    {
        string? informational = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            int plus = informational!.IndexOf('+');
            return plus >= 0 ? informational[..plus] : informational;
        }

        return assembly.GetName().Version?.ToString(3) ?? "unknown";
    }

    private static string ReadVersion()
    {
        Assembly assembly = typeof(BuildInfo).Assembly;
        string? informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            int plus = informational!.IndexOf('+');
            return plus >= 0 ? informational[..plus] : informational;
        }

        return assembly.GetName().Version?.ToString(3) ?? "unknown";
    }

    /// <summary>Whether this is a debug build.</summary>
    public static readonly bool IsDebugBuild = false;

    /// <summary>
    /// True when the experimental features are enabled: follows <see cref="IsDebugBuild"/>.
    /// </summary>
    public static readonly bool ExperimentalFeaturesEnabled = IsDebugBuild;

    /// <summary>
    /// True when the cross-repo task dashboard is enabled: follows <see cref="IsDebugBuild"/>.
    /// </summary>
    public static readonly bool RepositoriesDashboardEnabled = IsDebugBuild;
}
