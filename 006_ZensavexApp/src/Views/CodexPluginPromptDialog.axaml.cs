using Avalonia.Controls;
using Avalonia.Interactivity;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

/// <summary>
/// Prompt asking whether Zensavex should install the Codex status plugin.
/// </summary>
public partial class CodexPluginPromptDialog : Window
{
    /// <summary>
    /// Behaviour comes from the bound CodexPluginPromptViewModel; this code-behind only loads XAML
    /// and attaches close handling.
    /// </summary>
    public CodexPluginPromptDialog()
    {
        InitializeComponent();
        this.WireRequestClose();
        // Keeps the dialog open while the install runs, so it cannot be closed mid-install.
        this.KeepOpenWhileBusy();
    }
}
