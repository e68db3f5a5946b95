using Avalonia.Controls;

namespace Zensavex.App.Views;

/// <summary>The <c>MCP servers</c> page — every MCP server configured in
/// Claude / Codex / opencode config files.</summary>
public partial class McpServersView : UserControl
{
    /// <summary>
    /// Layout, bindings and states live in the paired XAML; no code-behind logic.
    /// </summary>
    public McpServersView()
    {
        InitializeComponent();
    }
}
