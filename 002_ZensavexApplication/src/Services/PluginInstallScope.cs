namespace Zensavex.Application.Services;

/// <summary>The scope a Claude Code plugin is installed at.</summary>
public enum PluginInstallScope
{
    User,
    Project,
    Local,
    Managed
}
