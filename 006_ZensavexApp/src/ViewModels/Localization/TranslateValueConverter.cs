/*
 * Lets a binding show localized text: each bound key goes through the same resource lookup as the
 * markup extension, falling back to the key itself, in one direction only.
 */
using System.Globalization;
using Avalonia.Data.Converters;

namespace Zensavex.App.ViewModels.Localization;

/// <summary>Translates a bound key as <see cref="TranslateExtension"/> does.</summary>
public sealed class TranslateValueConverter : IValueConverter
{
    /// <summary>
    /// A value that is not a string, null included, passes through untranslated.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is string key ? TranslateExtension.Translate(key) : value;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
