using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

/// <summary>One conflict hunk in the internal resolver: both sides shown
/// verbatim, the user's pick, and the rebuilt content.</summary>
public partial class ConflictHunkViewModel : ObservableObject
{
    public ConflictHunkViewModel(int index, string oursText, string theirsText, string originalBlock)
    {
        Index = index;
        OursText = oursText;
        TheirsText = theirsText;
        OriginalBlock = originalBlock;
    }

    public int Index { get; }
    public string OursText { get; }
    public string TheirsText { get; }

    /// <summary>The whole conflict block, markers included — kept so an unresolved
    /// hunk can be written back out unchanged.</summary>
    public string OriginalBlock { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsResolved))]
    [NotifyPropertyChangedFor(nameof(ChoiceLabel))]
    private ConflictChoice choice;

    /// <summary>
    /// Unresolved is the default enum value a new hunk starts with, so hunks begin unresolved.
    /// </summary>
    public bool IsResolved => Choice != ConflictChoice.Unresolved;

    /// <summary>
    /// Index is zero-based, so the first hunk reads "Conflict 1".
    /// </summary>
    public string Label => $"Conflict {Index + 1}";

    public string ChoiceLabel => Choice switch {
        ConflictChoice.Ours => "ours",
        ConflictChoice.Theirs => "theirs",
        ConflictChoice.Both => "both",
        _ => "unresolved"
    };

    /// <summary>Rebuilds this hunk's text for the chosen resolution. An unresolved
    /// hunk returns its original conflict block unchanged.</summary>
    public string Resolve() => Choice switch {
        ConflictChoice.Ours => OursText,
        ConflictChoice.Theirs => TheirsText,
        ConflictChoice.Both => OursText + TheirsText,
        _ => OriginalBlock
    };
}
