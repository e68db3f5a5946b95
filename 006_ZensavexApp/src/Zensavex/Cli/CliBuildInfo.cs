using System.Reflection;
using System.Runtime.InteropServices;
using Zensavex.Application.Services.Diagnostics;

namespace Zensavex.Cli;

/// <summary>
/// Resolves Zensavex's version manifest for diagnostics and problem reports without a
/// dependency on the (unreferenced) Zensavex.Presentation assembly.
/// </summary>
internal static class CliBuildInfo
{
    /// <summary>True only for unoptimized DEBUG builds of the CLI itself.</summary>
    public static readonly bool IsDebugBuild =
#if DEBUG
        true;
#else
        false;
#endif

    private static readonly Lazy<AppFacts> LazyFacts = new(() =>
    {
        var informational = typeof(CliBuildInfo).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? string.Empty;
        var plus = informational.IndexOf('+');
        var semVer = plus < 0 ? informational : informational[..plus];
        if (string.IsNullOrWhiteSpace(semVer))
        {
            semVer = typeof(CliBuildInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        }

        return new AppFacts(
            semVer,
            plus < 0 ? null : informational[(plus + 1)..],
            (OperatingSystem.IsWindows() ? "win" : "osx") + (
                RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "-arm64" : "-x64"),
            IsDebugBuild: IsDebugBuild,
            IsSigned: null,
            InstallLocation: ClassifyInstallLocation(AppContext.BaseDirectory),
            AvaloniaVersion: string.Empty);
    });

    /// <summary>The process-lifetime manifest for the CLI (version fields resolved once).</summary>
    public static AppFacts AppFacts => LazyFacts.Value;

    internal static string ClassifyInstallLocation(string baseDirectory)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        if (baseDirectory.StartsWith("/Applications/", StringComparison.Ordinal))
        {
            return "applications";
        }

        if (home.Length > 0
            && baseDirectory.StartsWith(Path.Combine(home, "Applications") + '/', StringComparison.Ordinal))
        {
            return "user-applications";
        }

        if (OperatingSystem.IsWindows()
            && localAppData.Length > 0
            && (baseDirectory.StartsWith(localAppData.TrimEnd('\\') + '\\', StringComparison.OrdinalIgnoreCase)))
        {
            return "local-app-data";
        }

        return "other";
    }
}
