/*
 * A settings user control whose constructor builds its layout from the matching Avalonia XAML
 * markup before the control is used.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Metadata;
using Avalonia.Utilities;

namespace Zensavex.App.Views;

/// <summary>
/// View for managing the OpenCode plugin.
/// </summary>
public class OpenCodePluginSettingsView : UserControl
{
    public OpenCodePluginSettingsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Passing false skips AvaloniaXamlLoader.Load, leaving the control without its markup-defined
    /// content; the default true loads that markup into this instance.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
