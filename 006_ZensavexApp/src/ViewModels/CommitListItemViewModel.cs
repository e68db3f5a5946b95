using CommunityToolkit.Mvvm.ComponentModel;
using Zensavex.Domain.Graph;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Commit row item shown in commit lists.
/// </summary>
public partial class CommitListItemViewModel : ObservableObject
{
    public string Sha { get; }
    public string ShortSha { get; }
    public string Subject { get; }
    public DateTimeOffset At { get; }
    public string Author { get; }
    public IReadOnlyList<RefChip> Refs { get; }

    /// <summary>
    /// Optional file-history entry attached to the row; null when none was supplied.
    /// </summary>
    public Zensavex.Domain.Dto.FileHistoryEntry? FileScope { get; init; }

    /// <summary>Local-time string (yyyy-MM-dd HH:mm) for display in the inspector.</summary>
    public string AtLocal => At.ToLocalTime().ToString("yyyy-MM-dd HH:mm");

    public CommitListItemViewModel(
        string sha,
        string shortSha,
        string subject,
        DateTimeOffset at,
        string author = "",
        IReadOnlyList<RefChip>? refs = null)
    {
        Sha = sha;
        ShortSha = shortSha;
        Subject = subject;
        At = at;
        Author = author;
        // A null refs argument becomes an empty array, so Refs is never null for callers.
        Refs = refs ?? Array.Empty<RefChip>();
    }

    [ObservableProperty]
    private bool isSelected;

    /// <summary>
    /// Changing the glyph also raises HasSignature, because that property is computed from the
    /// glyph.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSignature))]
    private string signatureGlyph = string.Empty;

    [ObservableProperty]
    private string? signatureTooltip;

    /// <summary>True when the commit has a signature status we want to show in the inspector.</summary>
    public bool HasSignature => !string.IsNullOrEmpty(SignatureGlyph);

    /// <summary>
    /// Sets <see cref="SignatureGlyph"/> + <see cref="SignatureTooltip"/> from a single
    /// <c>%G?</c> code char.
    /// </summary>
    public void ApplySignatureStatus(char status)
    {
        // Any status char not listed, including 'N', yields an empty glyph and a null tooltip,
        // which makes HasSignature false.
        var (glyph, tooltip) = status switch
        {
            'G' => ("✓", "Good signature"),
            'U' => ("✓", "Good signature, unknown validity"),
            'X' => ("✓", "Good signature that has expired"),
            'Y' => ("✓", "Good signature made by an expired key"),
            'R' => ("⚠", "Good signature made by a revoked key"),
            'B' => ("⚠", "Bad signature"),
            'E' => ("⚠", "Signature could not be checked"),
            _ => (string.Empty, (string?)null),
        };
        // Both values are always assigned together, so calling this again replaces any earlier
        // status.
        SignatureGlyph = glyph;
        SignatureTooltip = tooltip;
    }
}
