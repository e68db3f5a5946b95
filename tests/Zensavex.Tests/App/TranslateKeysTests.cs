/*
 * Finds the app's source folder from the test output directory and loads the string dictionary
 * that App.axaml includes, through its compiled builder. It then checks that every dotted key used
 * after Translate in any .axaml file resolves to a string.
 */
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.XamlIl.Runtime;

namespace Zensavex.Tests.App;

/// <summary>The texts the views take with <c>{localization:Translate Key}</c>, from the strings App.axaml merges.</summary>
public class TranslateKeysTests
{
    [Fact]
    public void Every_key_a_view_translates_is_a_string_of_the_merged_dictionary()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test binaries until a parent holds the app's src folder; if none does,
        // dir becomes null and the loop throws.
        while (!Directory.Exists(Path.Combine(dir!.FullName, "006_ZensavexApp", "src")))
            dir = dir.Parent;
        var src = Path.Combine(dir.FullName, "006_ZensavexApp", "src");
        // The first ResourceInclude under /src in App.axaml is taken as the strings dictionary.
        var included = Regex.Match(File.ReadAllText(Path.Combine(src, "App.axaml")), "ResourceInclude Source=\"(/src/[^\"]+)\"").Groups[1].Value;
        // The dictionary as App.axaml's compiled ResourceInclude builds it.
        var strings = (ResourceDictionary)typeof(Zensavex.App.App).Assembly.GetType("CompiledAvaloniaXaml.!AvaloniaResources")!
            .GetMethod("Build:" + included)!.Invoke(null, [XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null)])!;
        // The pattern requires a dot, so only keys like Area.Name are collected, and each distinct
        // key is checked once.
        var keys = Directory.EnumerateFiles(src, "*.axaml", SearchOption.AllDirectories)
            .SelectMany(file => Regex.Matches(File.ReadAllText(file), @"Translate ([A-Za-z0-9_]+\.[A-Za-z0-9_.]+)").Select(m => m.Groups[1].Value))
            .Distinct().ToList();

        Assert.NotEmpty(keys);
        // The key is passed as the failure message, so a failure names the missing string.
        Assert.All(keys, key => Assert.True(strings.TryGetResource(key, null, out var text) && text is string, key));
    }
}
