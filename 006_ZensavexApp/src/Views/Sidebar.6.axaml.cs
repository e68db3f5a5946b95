namespace Zensavex.App.Views;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Zensavex.App.Services;
using Zensavex.App.ViewModels;

/// <summary>
/// The left sidebar panel: repository grid, quick actions, or settings nav.
/// </summary>
public partial class Sidebar : UserControl
{
}
