namespace Zensavex.App.Services;

/// <summary>One model the installed Codex CLI accepts, as reported by <c>codex debug models</c>.</summary>
/// <param name="Slug">The value to pass to <c>codex exec --model</c>. The visible label is not guaranteed to match.</param>
/// <param name="Priority">Codex's own ordering.</param>
/// <param name="Listed">Whether Codex lists the model. Backup entries are unlisted but remain accepted by the CLI.</param>
/// <param name="DefaultEffort">Codex's default reasoning level for the model.</param>
/// <param name="Efforts">
/// The reasoning levels the CLI accepts for this model. The set differs per model, so the picker offers this list
/// rather than a fixed one - <c>ultra</c> is real but only on newer models, and a fixed picker would either omit it
/// everywhere or let the user select something the chosen model rejects.
/// </param>
public sealed record CodexModelEntry(
    string Slug,
    string DisplayName,
    string Description,
    int Priority,
    bool Listed,
    string DefaultEffort,
    IReadOnlyList<string> Efforts);

/// <summary>
/// What the installed Codex CLI itself advertises, as opposed to a list Zensavex keeps: the accepted model catalog and
/// its sandbox / approval policy names.
///
/// Those are the dropdown's only legal entries.
/// </summary>
public sealed record CodexCliSurface(
    IReadOnlyList<CodexModelEntry> Models,
    IReadOnlyList<string> SandboxModes,
    IReadOnlyList<string> ApprovalPolicies)
{
    /// <summary>
    /// Used when <c>debug models</c> fails: a probe timeout must not leave the dialog empty, and one broken cache
    /// read must not disable launching.
    /// </summary>
    public static CodexCliSurface Fallback { get; } = new(
        [
            new("gpt-6-astra", "GPT-6-Astra", "Latest frontier agentic coding model.",
                1, true, "low", ["low", "medium", "high", "xhigh", "max", "ultra"]),

            new("gpt-5.6-sol", "GPT-5.6-Sol", "Reliable agentic workhorse for everyday tasks.",
                6, true, "low", ["low", "medium", "high", "xhigh", "max", "ultra"]),

            new("gpt-5.6-terra", "GPT-5.6-Terra", "Balanced agentic coding model for everyday work.",
                7, true, "medium", ["low", "medium", "high", "xhigh", "max", "ultra"]),

            new("gpt-5.6-luna", "GPT-5.6-Luna", "Fast and affordable agentic coding model.",
                8, true, "medium", ["low", "medium", "high", "xhigh", "max"]),

            new("gpt-daybreak-blue-latest", "Daybreak Blue", "",
                10, false, "low", ["low", "medium", "high", "xhigh", "max", "ultra"]),

            new("gpt-daybreak-red-latest", "Daybreak Red", "",
                11, false, "medium", ["low", "medium", "high", "xhigh", "max", "ultra"]),

            new("gpt-5.5", "GPT-5.5", "Proven previous-generation model for coding and general work.",
                12, true, "medium", ["low", "medium", "high", "xhigh"]),

            new("gpt-5.4", "GPT-5.4", "Strong model for everyday coding.",
                16, false, "medium", ["low", "medium", "high", "xhigh"]),

            new("gpt-5.4-mini", "GPT-5.4-Mini", "Small, fast, and cost-efficient model for simpler coding tasks.",
                23, false, "medium", ["low", "medium", "high", "xhigh"]),

            new("gpt-5.2", "GPT-5.2", "",
                29, true, "medium", ["low", "medium", "high", "xhigh"]),

            new("codex-auto-review", "Codex Auto Review", "Automatic approval review model for Codex.",
                43, false, "medium", ["low", "medium", "high", "xhigh", "max"])
        ],
        SandboxModes: ["read-only", "workspace-write", "danger-full-access"],
        ApprovalPolicies: ["on-request", "never"]);

    /// <summary>
    /// Matching is ordinal and case-sensitive, because the slug is passed unchanged to the CLI's
    /// model option; null or empty means the CLI default and never matches an entry.
    /// </summary>
    public CodexModelEntry? Find(string? slug)
    {
        if (string.IsNullOrEmpty(slug))
        {
            return null;
        }

        foreach (var entry in Models)
        {
            if (string.Equals(entry.Slug, slug, StringComparison.Ordinal))
            {
                return entry;
            }
        }

        return null;
    }

    /// <summary>
    /// Drops sandbox / approval values that the CLI does not advertise.
    ///
    /// Deliberately does not touch <see cref="CodexLaunchOptions.Model"/> or the reasoning effort: the dialog offers
    /// empty or an advertised value only, so a stale model is shown as "use CLI default" rather than rewritten. An old
    /// sandbox value would abort the resume outright, which is the worse failure.
    /// </summary>
    public static CodexLaunchOptions Normalize(
        CodexLaunchOptions launch,
        CodexCliSurface? surface)
    {
        // A missing surface, for example before the probe has finished, falls back to the built-in
        // lists, so a known-good value is not cleared just because probing is slow.
        var source = surface ?? Fallback;

        // An unknown sandbox becomes empty, meaning the CLI's default, rather than a guessed
        // replacement; this also applies to a value that was empty already.
        var sandbox = source.SandboxModes.Contains(launch.Sandbox, StringComparer.Ordinal)
            ? launch.Sandbox
            : string.Empty;

        // These two extra approval values are kept even though the CLI does not list them, so
        // cleaning never removes them.
        var approval = source.ApprovalPolicies.Contains(launch.Approval, StringComparer.Ordinal)
            || string.Equals(launch.Approval, "approve-for-me", StringComparison.Ordinal)
            || string.Equals(launch.Approval, "bypass-all", StringComparison.Ordinal)
            ? launch.Approval
            : string.Empty;

        // The same instance is returned when nothing changed, so callers can use reference
        // equality to tell whether a rewrite happened.
        return sandbox == launch.Sandbox && approval == launch.Approval
            ? launch
            : launch with { Sandbox = sandbox, Approval = approval };
    }
}
