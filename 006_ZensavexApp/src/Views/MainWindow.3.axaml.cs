/*
 * Declares one part of the partial Avalonia window class, whose constructor builds the window's
 * layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Zensavex.App.ViewModels;
using Zensavex.Application;
using Zensavex.Application.Git;
using Zensavex.Application.Services;
using Zensavex.Domain;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// InitializeComponent loads the paired XAML markup, so named controls exist only after this
    /// call.
    /// </summary>
    public MainWindow() { InitializeComponent(); }
}
