using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Zensavex.App.Services;

namespace Zensavex.App.Converters;

/// <summary>
/// An agent harness's kind (claude, codex, ...) to its brand mark's geometry, through
/// <see cref="HarnessIcons.BrandFor"/>; null (nothing drawn) for anything else.
/// </summary>
public sealed class HarnessBrandGeometryConverter : MarkupExtension, IValueConverter
{
    public override object ProvideValue(IServiceProvider serviceProvider) => this;

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        HarnessIcons.BrandFor(value?.ToString());

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
