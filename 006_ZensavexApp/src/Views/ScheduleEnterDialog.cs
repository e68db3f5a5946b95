using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Zensavex.App.ViewModels;

#pragma warning disable 1591

namespace Zensavex.App.Views
{
    public partial class ScheduleEnterDialog : Window
    {
        public ScheduleEnterDialog() => InitializeComponent();

        protected override void OnDataContextChanged(System.EventArgs e)
        {
            base.OnDataContextChanged(e);
            if (DataContext is ScheduleEnterDialogViewModel viewModel)
            {
                viewModel.RequestClose = confirmed => Close(confirmed);
            }
        }
    }
}
