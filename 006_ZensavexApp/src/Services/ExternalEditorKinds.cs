
namespace Zensavex.App.Services;

/// <summary>
/// String-kind constants for the three editor source types.
/// </summary>
public static class ExternalEditorKinds
{
    /// <summary>
    /// Stored kinds are these lowercase strings; Default points at VsCode, so changing that value
    /// changes the default too.
    /// </summary>
    public const string VsCode = "vscode";

    public const string Sublime = "sublime";

    public const string Custom = "custom";

    public const string Default = VsCode;
}
