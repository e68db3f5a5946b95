/*
 * Derives the CLI's storage locations from a given data root, with artifacts and repositories as
 * subfolders, and locates the git editor proxy beside the running assembly. The constructor
 * computes every value once and creates no directories.
 */
using Zensavex.Domain;
using Zensavex.Domain.Interfaces;

namespace Zensavex.Cli;

/// <summary>
/// Resolves on-disk locations using the same platform conventions as Zensavex.Presentation.
/// </summary>
internal sealed class CliPaths : IAppPaths
{
    public CliPaths(string dataRoot)
    {
        DataRoot = dataRoot;
        ArtifactsRoot = Path.Combine(dataRoot, "artifacts");
        RepositoriesRoot = Path.Combine(dataRoot, "repositories");
        EditorProxyPath = ResolveEditorProxyPath();
    }

    public string DataRoot { get; }

    public string ArtifactsRoot { get; }

    public string RepositoriesRoot { get; }

    public string EditorProxyPath { get; }

    internal static string GetDefaultDataDirectory() => PlatformPaths.GetDefaultDataRoot();

    private static string ResolveEditorProxyPath()
    {
        var baseDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location)
            ?? AppContext.BaseDirectory;
        // The proxy executable carries .exe only on Windows.
        var fileName = OperatingSystem.IsWindows() ? "git-editor-proxy.exe" : "git-editor-proxy";
        return Path.Combine(baseDir, fileName);
    }
}
