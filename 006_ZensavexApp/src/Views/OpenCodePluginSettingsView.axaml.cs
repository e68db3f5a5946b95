/*
 * Avalonia user control code-behind that only builds its markup-defined UI on construction.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;

namespace Zensavex.App.Views;

[SuppressMessage("ReSharper", "ArrangeNamespaceBody", Justification = "File-scoped namespaces enable faster `dotnet watch` hot reload.")]
public partial class OpenCodePluginSettingsView : UserControl
{
    public OpenCodePluginSettingsView()
    {
        // Loads the paired AXAML markup; named child controls are available only after this call.
        this.InitializeComponent();
    }
}
