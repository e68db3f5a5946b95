/*
 * Avalonia user control whose constructor only builds its layout through InitializeComponent.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;

namespace Zensavex.App.Views;

public partial class AutomationSettingsView : UserControl
{
    public AutomationSettingsView()
    {
        this.InitializeComponent();
    }
}
