/*
 * Condenses a folder session detail into recovery facts: any manifest problem, whether it is open
 * elsewhere, and which repositories have pending merges.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Linq;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;

namespace Zensavex.App.ViewModels;

public sealed record FolderSessionRecoveryFacts(FolderSessionManifestProblem? ManifestProblem, bool IsOpenElsewhere, IReadOnlyList<FolderSessionPendingMerge> PendingMerges)
{
    /// <summary>
    /// Keeps only repositories with HasPendingMerge; ToList snapshots them, so the list may be
    /// empty and later changes to detail.Repositories don't show.
    /// </summary>
    public static FolderSessionRecoveryFacts From(Application.Dto.FolderSessions.FolderSessionDetail detail) => new(detail.ManifestProblem, detail.IsOpenElsewhere, detail.Repositories.Where(r => r.HasPendingMerge).Select(r => new FolderSessionPendingMerge(r.RelativePath, r.WorktreeId, r.SourceBranch)).ToList());
}

