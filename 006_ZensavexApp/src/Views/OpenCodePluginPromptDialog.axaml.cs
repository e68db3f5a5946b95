using Avalonia.Controls;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

/// <summary>
/// A standalone dialog that prompts the user about the OpenCode plugin.
/// </summary>
public partial class OpenCodePluginPromptDialog : Window
{
    public OpenCodePluginPromptDialog()
    {
        InitializeComponent();
        // Lets the view model close this window when it requests it.
        this.WireRequestClose();
        // Blocks closing while the view model reports busy work.
        this.KeepOpenWhileBusy();
    }
}
