/*
 * Declares the detail view model's minimum refresh intervals, plus small private record and enum
 * types that capture review and diff state as values that compare by content.
 */
using System;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using Zensavex.App.Services;
using Serilog;
using Zensavex.Application.Dto;
using Zensavex.Domain;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.ValueObjects;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

/// <summary>
/// ViewModel for the worktree detail page.
/// </summary>
public partial class WorktreeDetailViewModel : ViewModelBase
{
    #region Constants
    /// <summary>
    /// Minimum interval between periodic branch-PR checks.
    /// </summary>
    internal static readonly TimeSpan MinBranchPrChecksInterval = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Minimum interval between periodic review refreshes.
    /// </summary>
    internal static readonly TimeSpan MinPeriodicReviewInterval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// As a record struct it has value equality: two signatures are equal only when branch, ahead
    /// and behind counts, upstream flag, path count and path-set hash all match.
    /// </summary>
    private readonly record struct ReviewFactsSignature(
        string Branch,
        int Ahead,
        int Behind,
        bool HasUpstream,
        int PathCount,
        long PathSetHash);

    /// <summary>
    /// Sealed record whose equality combines the row, base and whitespace mode; the row compares
    /// through its own Equals.
    /// </summary>
    private sealed record ReviewDiffViewKey(
        ReviewFileRowViewModel Row,
        string Base,
        WhitespaceMode Whitespace);

    /// <summary>
    /// Same pattern as the review key, but distinguished by diff source rather than base.
    /// </summary>
    private sealed record DiffViewKey(
        FileStatusRowViewModel Row,
        DiffSource Source,
        WhitespaceMode Whitespace);

    /// <summary>
    /// No explicit values are given, so the members number 0 to 3 in declaration order.
    /// </summary>
    private enum DiffSource
    {
        Untracked,
        Cached,
        Worktree,
        HeadCombined
    }
    #endregion // Constants
}
