namespace Zensavex.Platform;

/// <summary>
/// This process's own environment block, which every child process the app starts inherits.
/// </summary>
internal static class ProcessEnvironment
{
    /// <summary>Removes <paramref name="name"/> from this process's environment, so no child inherits it.</summary>
    public static void Remove(string name) => Environment.SetEnvironmentVariable(name, null);
}
