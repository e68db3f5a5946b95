/*
 * Avalonia user control whose content is loaded from its paired XAML markup when constructed.
 */
using Avalonia.Controls;

namespace Zensavex.App.Views;

public partial class CodexPluginSettingsView : UserControl {
    public CodexPluginSettingsView() => InitializeComponent();
}
