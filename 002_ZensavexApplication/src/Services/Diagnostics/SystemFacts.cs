using System.Runtime.InteropServices;

namespace Zensavex.Application.Services.Diagnostics;

/// <summary>Machine facts for the fault record.</summary>
internal sealed record SystemFacts(string OsFamily, string OsVersion, string OsArch, string Dotnet, string Culture)
{
    public static SystemFacts Current()
    {
        // Each read behind its own catch: a fault record that never writes because one facet
        // failed is worse than an incomplete one.
        static string Safe(Func<string> read, string fallback) { try { return read(); } catch { return fallback; } }
        return new(
            OsFamily: OperatingSystem.IsWindows() ? "windows" : "macos",
            OsVersion: Safe(() => Environment.OSVersion.Version.ToString(), "0.0"),
            OsArch: Safe(() => RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "x64", "x64"),
            Dotnet: Safe(() => RuntimeInformation.FrameworkDescription, ".NET"),
            Culture: Safe(() => System.Globalization.CultureInfo.CurrentUICulture.Name, string.Empty));
    }
}
