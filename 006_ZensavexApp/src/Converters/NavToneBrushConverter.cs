using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Converters;

/// <summary>
/// A <see cref="NavTone"/> as a brush from the app's tone palette (the <c>Tone…Brush</c> resources):
/// the tone itself, or with the parameter a tint of it — <c>tint-bg</c>/<c>tile</c> a faint fill,
/// <c>tint-border</c>/<c>tile-border</c> a stronger edge, <c>tint-text</c> the tone for text.
/// </summary>
public sealed class NavToneBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not NavTone tone)
        {
            return null;
        }
        var color = ToneColor(tone);
        return (parameter as string) switch
        {
            "tint-bg" or "tile" => new SolidColorBrush(color, 0.14),
            "tint-border" or "tile-border" => new SolidColorBrush(color, 0.35),
            _ => new SolidColorBrush(color),
        };
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();

    private static Color ToneColor(NavTone tone)
    {
        var app = Avalonia.Application.Current;
        return app is not null &&
               app.TryGetResource("Tone" + tone + "Brush", app.ActualThemeVariant, out var resource) &&
               resource is ISolidColorBrush brush
            ? brush.Color
            : Colors.Gray;
    }
}
