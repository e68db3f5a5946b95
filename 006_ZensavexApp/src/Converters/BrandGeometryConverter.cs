using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Zensavex.App.Services;

namespace Zensavex.App.Converters;

/// <summary>
/// Maps a service brand — the label on an <c>IssueItem.SourceLabel</c>, or a harness kind —
/// to its logo geometry.
/// </summary>
/// <remarks>
/// A non-string value returns <see langword="null"/>. The brand→geometry map itself lives in
/// <see cref="ProviderIcons.BrandFor"/>.
/// </remarks>
public sealed class BrandGeometryConverter : MarkupExtension, IValueConverter
{
    /// <summary>
    /// Non-string values short-circuit to null so the logo is simply not drawn, rather than a
    /// binding error.
    /// </summary>
    public object? Convert(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture)
    {
        if (value is not string brand)
        {
            return null;
        }

        // What an unknown brand yields is decided by ProviderIcons.BrandFor, not here.
        return ProviderIcons.BrandFor(brand);
    }

    public object? ConvertBack(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture)
        => throw new NotSupportedException();

    /// <inheritdoc />
    public override object ProvideValue(IServiceProvider serviceProvider) => this;
}
