/*
 * Builds update feed base URLs as host, platform directory and channel. Only "beta", in any case,
 * selects beta; anything else, including null, falls back to stable.
 */
namespace Zensavex.App.Services;

internal static class UpdateUrlProvider
{
    public const string Host = "https://releases.example";
    public const string StableChannel = "stable";
    public const string BetaChannel = "beta";

    public static string NormalizeChannel(string? rawChannel)
    {
        return string.Equals(rawChannel, BetaChannel, StringComparison.OrdinalIgnoreCase)
            ? BetaChannel
            : StableChannel;
    }

    public static string PlatformDir() => OperatingSystem.IsMacOS() ? "osx" : "win";

    public static string BaseUrl(string platformDir, string releaseChannel)
    {
        return $"{Host}/{platformDir}/{NormalizeChannel(releaseChannel)}";
    }
}
