using Lucide.Avalonia;

namespace Zensavex.App.ViewModels;

/// <summary>One fact row in a confirm card's receipt.</summary>
public sealed record ConfirmFact(NavTone Tone, LucideIconKind Icon, string Text);
