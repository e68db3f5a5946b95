using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>One changed rule key, with its old and new displayed values.</summary>
public sealed record RuleChange(string Path, string? Old, string? New);

/// <summary>Compares two rule bodies key by key.</summary>
/// <remarks>
/// <para>Both bodies are flattened into their leaf keys, so a change reads as its deepest
/// changed key rather than as a whole section.</para>
/// <para>Values are rendered per kind: booleans as their word, lists joined, everything
/// else through the shared text rendering.</para>
/// </remarks>
public static class ProjectRulesDiff
{
    /// <summary>The leaf keys whose values differ between <paramref name="old"/> and
    /// <paramref name="current"/>, in ordinal order of their paths.</summary>
    public static ImmutableArray<RuleChange> Compare(ProjectRuleBody? old, ProjectRuleBody current)
    {
        ArgumentNullException.ThrowIfNull(current);

        // Ordinal ordering of the flattened keys.
        var before = new SortedDictionary<string, RunValue>(StringComparer.Ordinal);
        var after = new SortedDictionary<string, RunValue>(StringComparer.Ordinal);
        // A null old body is compared as an empty one, so every set key of the current body is
        // listed as new.
        Flatten(ProjectRulesStore.ToRunValue(old ?? ProjectRuleBody.Empty), "", before);
        Flatten(ProjectRulesStore.ToRunValue(current), "", after);

        var builder = ImmutableArray.CreateBuilder<RuleChange>();
        // The union covers keys that were removed as well as added; the ordinal sort keeps output
        // order stable.
        foreach (var path in before.Keys.Union(after.Keys, StringComparer.Ordinal).OrderBy(p => p, StringComparer.Ordinal))
        {
            var a = before.GetValueOrDefault(path) ?? RunValue.Null;
            var b = after.GetValueOrDefault(path) ?? RunValue.Null;
            // A key unset on both sides, such as missing before and false after, is not a change.
            if (IsUnset(a) && IsUnset(b))
            {
                continue;
            }

            // Values that compare equal are skipped even if their kinds differ.
            if (RunExpressionEvaluator.AreEqual(a, b))
            {
                continue;
            }

            // A boolean on either side makes the key a boolean, so an unset side shows as "false".
            var boolean = a is RunBool || b is RunBool;
            builder.Add(new RuleChange(path, Display(a, boolean), Display(b, boolean)));
        }

        return builder.ToImmutable();
    }

    /// <summary>One-line concatenation for the logger; null when nothing changed.</summary>
    public static string? Render(IReadOnlyList<RuleChange> changes)
    {
        ArgumentNullException.ThrowIfNull(changes);
        // A null side shows as a dash, so "a.b: — → x" means the key had no value before.
        return changes.Count is 0 ? null : string.Join("; ", changes.Select(c => $"{c.Path}: {c.Old ?? "—"} → {c.New ?? "—"}"));
    }

    /// <summary>Only atomic keys -- maps descend; empty maps flatten to nothing.</summary>
    private static void Flatten(RunValue value, string path, SortedDictionary<string, RunValue> leaves)
    {
        if (value is RunMap map)
        {
            foreach (var (name, sub) in map.Entries)
            {
                // Nested names join with dots: a map {a: {b: 1}} yields the key "a.b".
                Flatten(sub, path.Length is 0 ? name : path + "." + name, leaves);
            }

            return;
        }

        // A non-map root has no path and is dropped, so only values under named keys are compared.
        if (path.Length > 0)
        {
            leaves[path] = value;
        }
    }

    /// <summary>Null, false, empty text and empty lists count as unset.</summary>
    private static bool IsUnset(RunValue value) => value switch
    {
        RunNull => true,
        RunBool b => !b.Value,
        RunText t => t.Value.Length is 0,
        RunList l => l.Items.IsEmpty,
        _ => false,
    };

    /// <summary>An unset value shows as "false" for a boolean key and as nothing otherwise;
    /// a list is joined; any other value uses the shared text rendering.</summary>
    private static string? Display(RunValue value, bool boolean)
    {
        if (IsUnset(value))
        {
            return boolean ? "false" : null;
        }

        return value switch
        {
            RunList list => string.Join(", ", list.Items.Select(RunTemplateRenderer.TextOf)),
            _ => RunTemplateRenderer.TextOf(value),
        };
    }
}
