/*
 * Code-behind for the Telegram settings view; it only loads the markup.
 */
using Avalonia.Controls;

namespace Zensavex.App.Views;

public partial class TelegramSettingsView : UserControl
{
    public TelegramSettingsView()
    {
        InitializeComponent();
    }
}
