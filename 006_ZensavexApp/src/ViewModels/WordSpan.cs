namespace Zensavex.App.ViewModels;

/// <summary>
/// An interval inside a label that changed between two sides, with its kind.
/// </summary>
/// <param name="Start">Start index of the changed interval within the label.</param>
/// <param name="Length">Length of the changed interval within the label.</param>
/// <param name="Change">The kind of change this interval records.</param>
public sealed record WordSpan(int Start, int Length, WordChange Change);
