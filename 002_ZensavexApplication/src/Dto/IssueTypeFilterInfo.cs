using System;
using System.Collections.Generic;

namespace Zensavex.Application.Dto;

/// <summary>
/// Per-account issue-type catalog state surfaced to the UI. SeenTypes is what
/// the provider has reported so far (active or not); HiddenTypes is the
/// user's exclusion list for that account; HideSubtasks is the user's master
/// subtask switch. The complement of HiddenTypes (within SeenTypes) is the
/// set currently used to filter the inbox.
/// </summary>
public sealed record IssueTypeFilterInfo(
    Guid AccountId,
    IReadOnlyList<string> SeenTypes,
    IReadOnlyList<string> HiddenTypes,
    bool HideSubtasks);
