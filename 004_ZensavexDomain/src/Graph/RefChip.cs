namespace Zensavex.Domain.Graph;

/// <summary>A ref-chip label on a commit row (branch / remote-tracking / tag).</summary>
public sealed record RefChip(string Label, RefChipKind Kind);
