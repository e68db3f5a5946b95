/*
 * Read-only paths for the data, artifacts and repositories roots and the editor proxy.
 */
namespace Zensavex.Domain.Interfaces;

public interface IAppPaths
{
    string DataRoot { get; }

    string ArtifactsRoot { get; }

    string RepositoriesRoot { get; }

    string EditorProxyPath { get; }
}
