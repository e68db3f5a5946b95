using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

/// <summary>
/// Advanced section of the Git settings: direct `git config` editing. A small form adds or updates a
/// key; every existing entry is listed with its value, Save/Revert while edited, and Unset. Entries
/// holding credentials are shown but read-only.
/// </summary>
public partial class GitAdvancedSettingsView : UserControl
{
    public GitAdvancedSettingsView()
    {
        // Compiled bindings expect a GitConfigEditorDialogViewModel DataContext. Each row's Unset
        // button finds this view by type to reach UnsetEntryCommand.
        InitializeComponent();
    }
}
