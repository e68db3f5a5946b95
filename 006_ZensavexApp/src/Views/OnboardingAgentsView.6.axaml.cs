/*
 * Builds a fresh, empty stack panel for the onboarding agents view.
 */
using Avalonia.Controls;

namespace Zensavex.App.Views;

public partial class OnboardingAgentsView
{
    /// <summary>
    /// Each call returns a new panel spacing its children 12 units apart.
    /// </summary>
    private static StackPanel BuildAgentsPanel() => new StackPanel { Spacing = 12 };
}
