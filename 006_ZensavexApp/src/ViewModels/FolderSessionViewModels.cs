using System;
using System.Collections.Generic;
using System.Linq;
using Zensavex.Application.Dto.FolderSessions;

namespace Zensavex.App.ViewModels;

/// <summary>A resolved merge decision paired with the session that was reviewed.</summary>
public sealed record FolderSessionPendingMerge(string RelativePath, Guid? SessionWorktreeId, string? SourceBranch);
