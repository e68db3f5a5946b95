namespace Zensavex.Application.Services.Diagnostics;

/// <summary>Names the build flavor recorded with each crash.</summary>
public static class BuildFlavor
{
    public const string Debug = "debug";
    public const string Release = "release";

    /// <summary>
    /// Only these two values are ever produced.
    /// </summary>
    public static string Of(bool isDebugBuild) => isDebugBuild ? Debug : Release;
}
