using System.Collections.Generic;

using Zensavex.Domain.Graph;

using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One row in the repository graph: a commit list item plus its lane layout (<see cref="GraphRow"/>), and the
/// hover-card details. Commit display fields are forwarded so <c>CommitItemControl</c> can render the embedded
/// <see cref="Commit"/> via bindings rooted on this row.
/// </summary>
public partial class CommitGraphRowViewModel : ObservableObject
{
    public CommitListItemViewModel Commit { get; }

    public CommitGraphRow GraphRow { get; }

    public string Sha => Commit.Sha;

    public string ShortSha => Commit.ShortSha;

    public string Subject => Commit.Subject;

    public string Author => Commit.Author;

    public string AtLocal => Commit.AtLocal;

    /// <summary>Refs pointing at this commit, head-first.</summary>
    public IReadOnlyList<RefChip> Refs => GraphRow.Refs;

    /// <summary>
    /// The row is kept as given, and its commit fields and refs are copied into a new list item, so
    /// the forwarded properties read from that item rather than from the row.
    /// </summary>
    public CommitGraphRowViewModel(CommitGraphRow row)
    {
        GraphRow = row;
        // The Refs passed here are the same head-first list that this row's Refs property exposes.
        Commit = new CommitListItemViewModel(row.Commit.Sha, row.Commit.ShortSha, row.Commit.Subject, row.Commit.At, row.Commit.Author, row.Refs);
    }
}
