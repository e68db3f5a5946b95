using Avalonia;
using Avalonia.Controls;

namespace Zensavex.App.Controls;

/// <summary>
/// Hosts one slot of a sidebar row (a status glyph, a count) under a key naming the row member it
/// shows, e.g. <c>Member:AgentStatus</c>. Sidebar.axaml wraps those slots in it; the child is laid
/// out as a plain decorator's.
/// </summary>
public class ActiveItemCachedHost : Decorator
{
    public static readonly StyledProperty<string?> HostKeyProperty =
        AvaloniaProperty.Register<ActiveItemCachedHost, string?>(nameof(HostKey));

    /// <summary>The row member this slot shows.</summary>
    public string? HostKey
    {
        get => GetValue(HostKeyProperty);
        set => SetValue(HostKeyProperty, value);
    }
}
