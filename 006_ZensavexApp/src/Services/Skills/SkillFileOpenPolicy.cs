using System.IO;

namespace Zensavex.App.Services.Skills;

/// <summary>
/// The document-open gate, as a pure function: handing a skill folder file to the OS opener
/// without reading a byte. Links, files carrying any execute bit, and anything outside the
/// document set are refused.
/// </summary>
internal static class SkillFileOpenPolicy
{
    /// <summary>
    /// Any one of the three execute bits is enough to refuse the file, so a file that only its
    /// group or others may run is refused too.
    /// </summary>
    private const UnixFileMode AnyExecute =
        UnixFileMode.OtherExecute | UnixFileMode.GroupExecute | UnixFileMode.UserExecute;

    /// <summary>
    /// The lookup ignores case, so ".PDF" and ".Md" pass. A name with no extension yields an empty
    /// extension, which is not in the set.
    /// </summary>
    private static readonly HashSet<string> DocumentExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp", ".tiff",
        ".pdf", ".txt", ".md", ".json", ".yaml", ".yml", ".toml", ".csv", ".tsv", ".log"
    };

    /// <summary>
    /// Whether <paramref name="fullPath"/> is safe to hand to the OS. The caller resolves it
    /// against the skill root lexically first; this re-checks the path itself so the gate
    /// holds for any future caller.
    /// </summary>
    public static bool CanOpenExternally(string fullPath)
    {
        // Every failure, from a malformed path to a refused attribute read, answers false, so the
        // gate never throws at its caller.
        try
        {
            if (string.IsNullOrWhiteSpace(fullPath) || !Path.IsPathFullyQualified(fullPath))
            {
                return false;
            }
            if (!DocumentExtensions.Contains(Path.GetExtension(fullPath)))
            {
                return false;
            }
            // The link test runs before the existence test, so a link is refused whether or not
            // its target exists.
            if (SkillPathContainment.IsLink(fullPath))
            {
                return false;
            }
            if (!File.Exists(fullPath))
            {
                return false;
            }
            // On POSIX the owner/group/other execute bits mean "something will run this", and a
            // document extension does not make that false. Windows has no such mode bits.
            if (!OperatingSystem.IsWindows()
                && (File.GetUnixFileMode(fullPath) & AnyExecute) != 0)
            {
                return false;
            }
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
