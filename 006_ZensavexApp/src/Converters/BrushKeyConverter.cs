using System;
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Zensavex.App.Converters;

/// <summary>
/// Resolves a resource key to the brush it names, at full strength and without a parameter
/// (unlike <see cref="BrandBrushConverter"/>). A key that names no brush falls back to gray.
/// </summary>
public sealed class BrushKeyConverter : MarkupExtension, IValueConverter
{
    /// <inheritdoc />
    public object? Convert(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture)
    {
        // Any IBrush is accepted here, not only solid colour brushes, and it is returned
        // untouched.
        if (value is string key
            && Avalonia.Application.Current?.TryGetResource(key, null, out var resource) == true
            && resource is IBrush brush)
        {
            return brush;
        }

        // Gray covers a non-string value, a missing application, an unknown key and a resource
        // that is not a brush alike.
        return Brushes.Gray;
    }

    /// <inheritdoc />
    public object ConvertBack(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture)
        => throw new NotSupportedException();

    /// <inheritdoc />
    public override object ProvideValue(IServiceProvider serviceProvider) => this;
}
