using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Data;
using Avalonia.Data.Converters;
using System.Collections.Immutable;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
namespace Zensavex.App.Views;

public partial class AdvancedSettingsView : UserControl
{
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal CheckBox? AutomationSetting;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal StackPanel? CoauthorsExperiment;
    public AdvancedSettingsView()
    {
        InitializeComponent(true);
    }

    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }

        var nameScope = this.FindNameScope();
        AutomationSetting = nameScope?.Find<CheckBox>("AutomationSetting");
        CoauthorsExperiment = nameScope?.Find<StackPanel>("CoauthorsExperiment");
    }
}
