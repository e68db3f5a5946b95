namespace Zensavex.Domain.Interfaces;

/// <summary>
/// Every path is a root the host computes once; callers build their own paths under it.
/// </summary>
public interface IAppPaths
{
    /// <summary>Portable data root; contains appsettings.json when present.</summary>
    string DataRoot { get; }

    /// <summary>
    /// ArtifactsRoot is separate from DataRoot, so generated artifacts are kept apart from the
    /// portable data root.
    /// </summary>
    string ArtifactsRoot { get; }

    /// <summary>Default parent folder servers and the desktop app use when cloning a repository (REQUIREMENTS.md §3.8).</summary>
    string RepositoriesRoot { get; }

    /// <summary>The external-editor hook helper (ADR-0038) for servers to embed in git config <c>core.editor</c>: the app's own executable when under <c>Hook</c> mode (the single executable carries the helper logic), else <c>&lt;DataRoot&gt;/bin/zensavex-editor[.exe]</c> for the <c>Proxy</c> mode. See ADR-0068.</summary>
    string EditorProxyPath { get; }
}
