using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Zensavex.App.ViewModels;

#pragma warning disable 1591

namespace Zensavex.App.Views
{
    public class ScheduleEnterDialog : Window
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

        [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0"), ExcludeFromCodeCoverage]
        public void InitializeComponent(bool loadXaml = true) { if (loadXaml) AvaloniaXamlLoader.Load(this); }
    }
}
