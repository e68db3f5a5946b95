/*
 * Avalonia user control whose constructor only builds its markup-defined layout.
 */
using Avalonia.Controls;

namespace Zensavex.App.Views;

public partial class WorkspacePreferencesSettingsView : UserControl
{
    public WorkspacePreferencesSettingsView()
    {
        InitializeComponent();
    }
}
