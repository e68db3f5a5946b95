using Avalonia.Markup.Xaml;

namespace Zensavex.App.ViewModels.Localization;

/// <summary>
/// <c>{localization:Translate Key}</c>: the string the application's resources hold under the key; a key that no
/// resource holds shows as the key itself.
/// </summary>
public sealed class TranslateExtension(string key) : MarkupExtension
{
    public string Key { get; } = key;

    public override object ProvideValue(IServiceProvider serviceProvider) => Translate(Key);

    internal static string Translate(string key) =>
        Avalonia.Application.Current is { } app && app.TryGetResource(key, null, out var value) && value is string text ? text : key;
}
