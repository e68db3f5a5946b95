using Avalonia.Controls;

namespace Zensavex.App.Views;

/// <summary>
/// Prompt offering to install or update the Zensavex Claude Code plugin, across the Claude profiles.
/// </summary>
public partial class ClaudeCodePluginPromptDialog : Window
{
    public ClaudeCodePluginPromptDialog()
    {
        InitializeComponent();
        this.WireRequestClose();
        // Keeps the dialog open while the install or update runs.
        this.KeepOpenWhileBusy();
    }
}
