/*
 * Builds a user control whose layout comes entirely from its markup.
 */
using Zensavex.App.ViewModels;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Zensavex.App.Views;

public partial class GitConfigSettingsView : UserControl
{
    public GitConfigSettingsView()
    {
        // Loads the markup content; named controls are usable only after this call.
        InitializeComponent();
    }
}
