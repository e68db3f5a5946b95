using System.Reflection;
using Zensavex.Domain.Interfaces;

namespace Zensavex.App.Services;

/// <inheritdoc cref="IAppPaths"/>
public sealed class AppPaths : IAppPaths
{
    public AppPaths(string dataRoot)
    {
        DataRoot = dataRoot;
        ArtifactsRoot = Path.Combine(dataRoot, "artifacts");
        RepositoriesRoot = Path.Combine(dataRoot, "repositories");
        // Resolved once at construction; the path is not checked for existence.
        EditorProxyPath = ResolveEditorProxyPath();
    }

    public string DataRoot { get; }
    public string ArtifactsRoot { get; }
    public string RepositoriesRoot { get; }
    public string EditorProxyPath { get; }

    private static string ResolveEditorProxyPath()
    {
        // The git-editor-proxy binary ships next to the executing assembly; when the assembly
        // has no location directory, fall back to the application's base directory.
        var baseDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
                      ?? AppContext.BaseDirectory;
        var binaryName = OperatingSystem.IsWindows() ? "git-editor-proxy.exe" : "git-editor-proxy";
        return Path.Combine(baseDir, binaryName);
    }
}
