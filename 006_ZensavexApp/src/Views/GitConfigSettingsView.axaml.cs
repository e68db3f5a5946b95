using Avalonia.Controls;

namespace Zensavex.App.Views;

public partial class GitConfigSettingsView : UserControl
{
    /// <summary>
    /// Layout and bindings live in the matching axaml, compiled against GitConfigEditorDialogViewModel.
    /// </summary>
    public GitConfigSettingsView()
    {
        InitializeComponent();
    }
}
