/*
 * Avalonia user control whose constructor loads the layout declared in its paired markup file.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Zensavex.App.Services;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

public partial class SkillsExplorerView : UserControl
{
    public SkillsExplorerView()
    {
        InitializeComponent();
    }
}
