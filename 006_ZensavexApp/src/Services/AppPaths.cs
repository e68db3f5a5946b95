/*
 * Derives the app's folder layout from a single data root and locates the git-editor-proxy
 * executable next to the running assembly. All paths are computed once in the constructor, and
 * nothing is created on disk.
 */
using Zensavex.Domain.Interfaces;

namespace Zensavex.App.Services;

public sealed class AppPaths : IAppPaths
{
    public AppPaths(string dataRoot)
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

    private static string ResolveEditorProxyPath()
    {
        // If the directory name comes back null, the app base directory is used instead.
        var dir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location)
               ?? AppContext.BaseDirectory;
        // Only Windows gets the .exe suffix.
        var name = OperatingSystem.IsWindows() ? "git-editor-proxy.exe" : "git-editor-proxy";
        return Path.Combine(dir, name);
    }
}
