/*
 * Builds the picker rows for model, reasoning effort, sandbox mode and approval policy from a
 * probed CLI surface, using CodexCliSurface.Fallback when the surface is null. Each list starts
 * with a fixed first row. Known AiHarness rows the surface offers follow in AiHarness's order,
 * then surface ids AiHarness lacks, built through the ForId factories in the surface's order.
 * Retain then appends the current selection when the list no longer holds it, so the picker can
 * still show it. Supports reuses the effort list to check an effort id against a model.
 */
using Zensavex.Application.Services;

namespace Zensavex.App.Services;

/// Presentation rows for Codex models, efforts, sandbox modes and approval
/// policies, derived from a probed Codex CLI surface (or its fallback).
public static class CodexModels
{
    /// <summary>
    /// Model rows put the default row first, then each listed surface model as a headline row.
    /// </summary>
    public static IReadOnlyList<AiModelOption> Rows(
        CodexCliSurface surface,
        AiModelOption selected)
    {
        var rows = new List<AiModelOption> { AiHarness.DefaultModelRow };
        foreach (var model in (surface ?? CodexCliSurface.Fallback).Models)
        {
            // An unlisted model is skipped here, but if it is the selection, Retain adds it back
            // at the end.
            if (!model.Listed) continue;
            // A blank description falls back to the slug, so a model with slug "x" and an empty
            // description shows "x" twice.
            rows.Add(new AiModelOption(
                model.Slug,
                model.DisplayName,
                string.IsNullOrWhiteSpace(model.Description)
                    ? model.Slug
                    : model.Description,
                AiModelTier.Headline));
        }
        // This overload compares with Contains, so it relies on AiModelOption equality rather than
        // an id, and it never keeps header or action rows.
        Retain(rows, selected);
        return rows;
    }

    public static IReadOnlyList<AiEffortOption> EffortRowsFor(
        CodexCliSurface surface,
        string? modelId,
        AiEffortOption selected)
    {
        // A model the surface doesn't know leaves effortIds null, which offers every known effort
        // rather than none.
        var effortIds = (surface ?? CodexCliSurface.Fallback)
            .Find(AiHarness.NormalizeModelId(modelId))?.Efforts;
        // The first known effort is always offered, whatever the surface lists.
        var rows = new List<AiEffortOption> { AiHarness.CodexEfforts[0] };
        foreach (var row in AiHarness.CodexEfforts.Skip(1))
        {
            if (effortIds is null || effortIds.Contains(row.Id, StringComparer.Ordinal))
                rows.Add(row);
        }
        // Efforts the surface lists that aren't already present are appended after the known ones,
        // in surface order.
        foreach (var id in effortIds ?? [])
        {
            if (!rows.Any(r => string.Equals(r.Id, id, StringComparison.Ordinal)))
                rows.Add(AiHarness.CodexEffortForId(id));
        }
        Retain(rows, selected, r => r.Id);
        return rows;
    }

    /// <summary>
    /// A null or empty effort always counts as supported; otherwise the effort must be in the
    /// model's rows. Passing a null selection stops Retain from adding a row, so an effort only
    /// counts when the surface or the known list offers it.
    /// </summary>
    public static bool Supports(
        CodexCliSurface surface,
        string? modelId,
        string? effortId) =>
        string.IsNullOrEmpty(effortId) ||
        EffortRowsFor(surface, modelId, default!).Any(r =>
            string.Equals(r.Id, effortId, StringComparison.Ordinal));

    public static IReadOnlyList<AiCodexSandboxOption> SandboxRows(
        CodexCliSurface surface,
        AiCodexSandboxOption selected)
    {
        // An empty mode list leaves only the fixed first row plus any retained selection.
        var modes = (surface ?? CodexCliSurface.Fallback).SandboxModes;
        var rows = new List<AiCodexSandboxOption>
        {
            AiHarness.CodexSandboxModes[0],
        };
        foreach (var row in AiHarness.CodexSandboxModes.Skip(1))
        {
            if (modes.Contains(row.Id, StringComparer.Ordinal)) rows.Add(row);
        }
        foreach (var id in modes)
        {
            if (!rows.Any(r => string.Equals(r.Id, id, StringComparison.Ordinal)))
                rows.Add(AiHarness.CodexSandboxForId(id));
        }
        Retain(rows, selected, r => r.Id);
        return rows;
    }

    public static IReadOnlyList<AiCodexApprovalOption> ApprovalRows(
        CodexCliSurface surface,
        AiCodexApprovalOption selected)
    {
        var policies = (surface ?? CodexCliSurface.Fallback).ApprovalPolicies;
        var rows = new List<AiCodexApprovalOption>
        {
            AiHarness.CodexApprovalPolicies[0],
        };
        foreach (var row in AiHarness.CodexApprovalPolicies.Skip(1))
        {
            // Shortcut policies are held back here and appended after the surface's own ids, so
            // they end the list.
            if (!row.IsShortcut &&
                policies.Contains(row.Id, StringComparer.Ordinal))
            {
                rows.Add(row);
            }
        }
        foreach (var id in policies)
        {
            if (!rows.Any(r => string.Equals(r.Id, id, StringComparison.Ordinal)))
                rows.Add(AiHarness.CodexApprovalForId(id));
        }
        // Shortcuts are added whether or not the surface lists them.
        foreach (var shortcut in AiHarness.CodexApprovalPolicies.Where(p => p.IsShortcut))
            rows.Add(shortcut);
        Retain(rows, selected, r => r.Id);
        return rows;
    }

    private static void Retain(List<AiModelOption> rows, AiModelOption selected)
    {
        if (selected is not null && !selected.IsHeader && !selected.IsAction &&
            !rows.Contains(selected))
        {
            rows.Add(selected);
        }
    }

    /// <summary>
    /// Matches by ordinal id, so a row with the same id as the selection stops the selection being
    /// added twice.
    /// </summary>
    private static void Retain<T>(
        List<T> rows,
        T selected,
        Func<T, string> id) where T : class
    {
        if (selected is not null &&
            !rows.Any(r => string.Equals(
                id(r), id(selected), StringComparison.Ordinal)))
        {
            rows.Add(selected);
        }
    }
}
