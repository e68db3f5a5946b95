using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Zensavex.App.Controls;
using Lucide.Avalonia;
using System.Collections.Immutable;

namespace Zensavex.App.Views
{
    /// <summary>
    /// The repository page — header, commits, open pull requests and workspaces.
    /// </summary>
    public partial class RepositoryPageView : UserControl
    {
        /// <summary>
        /// The parameterless constructor is what the Avalonia XAML loader and designer use to
        /// create this view.
        /// </summary>
        public RepositoryPageView()
        {
            // This must run first, because it loads the markup; named controls are unset until it
            // returns.
            InitializeComponent();
        }
    }
}
