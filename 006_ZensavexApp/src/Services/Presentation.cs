namespace Zensavex.App.Services;

/// <summary>What an apply does to one file: create, replace, delete, or rename it.</summary>
public enum LooseApplyEffect { Create, Replace, Delete, Rename }
/// <summary>How a prompt is handed to a launched agent.</summary>
internal enum PromptDelivery { None, Argument, Typed }
/// <summary>Shell family for terminal launch selection.</summary>
internal enum ShellFlavor { Other, Zsh, Bash, Ksh, PowerShell, WindowsPowerShell, Cmd, Fish, BourneShell, VintageSh, GitBash, Wsl, PowerShell7 = PowerShell }
