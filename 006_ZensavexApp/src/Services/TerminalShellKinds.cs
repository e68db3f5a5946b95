namespace Zensavex.App.Services;

/// <summary>Names of the shells a terminal can be configured to use.</summary>
public static class TerminalShellKinds
{
    public const string PowerShell = "powershell";
    public const string Cmd = "cmd";
    /// <summary>
    /// Default is the same value as PowerShell, so a terminal with no configured shell behaves
    /// exactly like one set to PowerShell.
    /// </summary>
    public const string Default = "powershell";
}
