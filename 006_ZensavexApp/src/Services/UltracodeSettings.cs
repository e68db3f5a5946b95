using Zensavex.Domain.Interfaces;

namespace Zensavex.App.Services;

/// <summary>
/// Enables ULTRACODE: provisions the ultracode settings file so the toggle is on for every Claude session out of the box.
/// </summary>
public static class UltracodeSettings
{
    internal const string FileName = "ultracode-settings.json";

    // The exact content Claude Code checks for (enabled only when "ultracode" is true).
    internal const string Content = "{\"ultracode\":true}";

    public static string ResolvePath(IAppPaths appPaths) => Path.Combine(appPaths.DataRoot, FileName);

    /// <summary>
    /// Writes the file only when it is absent or not already the exact content Claude Code checks for.
    /// Best effort: any filesystem failure is swallowed and Ultracode simply stays off.
    /// </summary>
    public static void EnsureWritten(string path)
    {
        try
        {
            // The file is rewritten only when its content differs, so repeated starts do not touch
            // a file that is already correct.
            if (File.Exists(path) && File.ReadAllText(path) == Content)
            {
                return;
            }

            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // A unique temp file then an atomic replace, so two Zensavex instances writing at once never share a file or leave a partial one behind.
            var temp = path + ".zensavex-" + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temp, Content);
            // If the move throws, the temp file is left behind; the catch below leaves it there.
            File.Move(temp, path, overwrite: true);
        }
        catch
        {
            // Non-essential: if this fails, Ultracode stays off and nothing else is affected.
        }
    }
}
