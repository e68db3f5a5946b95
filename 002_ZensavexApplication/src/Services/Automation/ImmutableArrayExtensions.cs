using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace Zensavex.Application.Services.Automation;

/// <summary>Wraps a freshly built array as an immutable array without copying it.</summary>
internal static class ImmutableArrayExtensions
{
    /// <summary>The array as an <see cref="ImmutableArray{T}"/>; the caller must hold the only reference to it.</summary>
    public static ImmutableArray<T> AsImmutableArray<T>(this T[] array) => ImmutableCollectionsMarshal.AsImmutableArray(array);
}
