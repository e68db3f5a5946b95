using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;

namespace Zensavex.App.Views;

public partial class GitCredentialsSettingsView : UserControl
{
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal StackPanel GitAuthenticationSection;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal StackPanel GitHttpsTokensSection;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    internal StackPanel GitSshKeySection;

    public GitCredentialsSettingsView()
    {
        InitializeComponent(true);
    }

    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.4.0")]
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
        var nameScope = this.FindNameScope();
        GitAuthenticationSection = nameScope?.Find<global::Avalonia.Controls.StackPanel>("GitAuthenticationSection");
        GitHttpsTokensSection = nameScope?.Find<global::Avalonia.Controls.StackPanel>("GitHttpsTokensSection");
        GitSshKeySection = nameScope?.Find<global::Avalonia.Controls.StackPanel>("GitSshKeySection");
    }
}
