using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

public partial class MainWindow : Window
{
    private void InitializeComponent()
    {
#if DEBUG
        this.AttachDevTools();
#endif
        AvaloniaXamlLoader.Load(this);
    }
}
