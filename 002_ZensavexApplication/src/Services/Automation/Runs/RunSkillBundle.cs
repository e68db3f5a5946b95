using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>A run's skill materials, in the right shape for the harness its agents will run under (see <see cref="RunSkillBundle.Materialise"/>).</summary>
public sealed record RunSkillMaterial(string? PluginDir, string? InlineSkills, IReadOnlyList<string> Missing);

/// <summary>Turns a run's skill names into what a stage agent can load: a Claude Code plugin folder, or the same words inline in its instructions.
/// <para>A skill's text is either one Zensavex ships or an installed skill file. Claude Code loads a folder; Codex gets the words themselves,
/// in a fenced block inside its instructions. Each harness receives the skills in one form only.</para></summary>
public sealed partial class RunSkillBundle
{
    /// <summary>The name of the plugin Claude Code loads.</summary>
    public const string PluginName = "zensavex-run-skills";

    /// <summary>Where the shipped skills live inside the application, one folder per skill with a <c>SKILL.md</c> (resource names are the folder path, dots separated).</summary>
    private const string ResourcePrefix = "Zensavex.Automation.Runs.Skills.";

    /// <summary>The size of the inlined skills together; a skill that would go past it is named without its body.</summary>
    public const int MaxInlineChars = 24_000;

    /// <summary>
    /// The shipped skills are read from the assembly once, on first use, and shared by every
    /// instance.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, string>> ShippedSkills = new(LoadShipped);

    private readonly IAutomationPaths _paths;
    private readonly Func<string, string?>? _installedSkillFile;

    public RunSkillBundle(IAutomationPaths paths, Func<string, string?>? installedSkillFile = null)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _installedSkillFile = installedSkillFile;
    }

    /// <summary>The names Zensavex ships, in ordinal order.</summary>
    public static IReadOnlyCollection<string> Shipped => [.. ShippedSkills.Value.Keys.Order(StringComparer.Ordinal)];

    /// <summary>The text of a shipped skill, <c>null</c> for a name Zensavex does not ship.</summary>
    public static string? ShippedText(string name) => ShippedSkills.Value.GetValueOrDefault(name);

    /// <summary>Resolves the names (Zensavex's shipped first, the user's installed next), in the order they are given and each once.
    /// A name that resolves nowhere is reported rather than dropped, so a missing skill is visible instead of silent.
    /// Nothing resolved yields neither a folder nor an inlined block, only the names reported missing.</summary>
    public RunSkillMaterial Materialise(IReadOnlyList<string> names, string? harness)
    {
        ArgumentNullException.ThrowIfNull(names);

        var resolved = new List<(string Name, string Text)>();
        var missing = new List<string>();
        // Names are trimmed, blanks and nulls dropped, and duplicates removed by exact case,
        // keeping the first place each name appears.
        foreach (var name in names.Select(n => n?.Trim() ?? "").Where(n => n.Length > 0).Distinct(StringComparer.Ordinal))
        {
            var text = Resolve(name);
            if (text is not null)
                resolved.Add((name, text));
            else
                missing.Add(name);
        }

        // With nothing resolved, no empty folder or empty inline block is produced.
        if (resolved.Count == 0)
            return new RunSkillMaterial(null, null, missing);

        // Codex gets the text inline and never a folder; every other harness gets the folder and
        // never inline text.
        return AgentHarnesses.IsCodex(harness)
            ? new RunSkillMaterial(null, Inline(resolved), missing)
            : new RunSkillMaterial(Folder(resolved), null, missing);
    }

    /// <summary>The text of a skill: Zensavex's own wording wins by name, else an installed skill file of at most 1 MiB.
    /// <c>null</c> for a name that breaks the name rule or resolves nowhere, or an unreadable file.</summary>
    private string? Resolve(string name)
    {
        // The name rule is checked before any lookup because the name later becomes a folder name
        // under the skills root; a name like "../x" fails it.
        if (!SkillName().IsMatch(name))
            return null;

        // A shipped skill shadows an installed file of the same name.
        var shipped = ShippedText(name);
        if (shipped is not null)
            return shipped;

        var file = _installedSkillFile?.Invoke(name);
        if (string.IsNullOrEmpty(file))
            return null;

        try
        {
            var info = new FileInfo(file);
            // Files over 1 MiB (1,048,576 bytes) are treated as missing rather than read in part.
            return info.Exists && info.Length <= 1_048_576 ? File.ReadAllText(file) : null;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>One skill after another, each fenced and the whole block capped at <see cref="MaxInlineChars"/>; a skill that does not fit is named with
    /// no body, so the instructions always say which skills a turn had.</summary>
    internal static string Inline(IReadOnlyList<(string Name, string Text)> skills)
    {
        var built = new StringBuilder();
        foreach (var (name, text) in skills)
        {
            var block = $"<zensavex-skill name=\"{name}\">\n{text.Trim()}\n</zensavex-skill>\n";
            // The cap is checked against the running total, so a large skill can be omitted while
            // a smaller later one still fits; an omitted entry's own marker is not counted against
            // the cap.
            if (built.Length + block.Length > MaxInlineChars)
                built.Append($"<zensavex-skill name=\"{name}\" omitted=\"too long\" />\n");
            else
                built.Append(block);
        }

        // Only the trailing newline is trimmed; an empty input gives an empty string.
        return built.ToString().TrimEnd();
    }

    /// <summary>The plugin folder Claude Code loads, keyed by the content of what it holds, so a changed skill is a new folder and one that did not change
    /// is reused.</summary>
    private string Folder(IReadOnlyList<(string Name, string Text)> skills)
    {
        var key = Hash(skills);
        // The folder name is the content hash, so identical skill sets share one folder and any
        // text change gives a new one.
        var destination = Path.Combine(_paths.SkillsRoot, key);
        if (Directory.Exists(destination))
            return destination;

        RunFiles.CreatePrivateDirectory(_paths.SkillsRoot);

        // Assembled beside it under a dot-name and moved into place in one rename, so a concurrent run never loads the state in between.
        var staging = Path.Combine(_paths.SkillsRoot, $".{key}.{Guid.NewGuid():N}.tmp");
        try
        {
            var claude = Path.Combine(staging, ".claude-plugin");
            RunFiles.CreatePrivateDirectory(claude);
            var manifest = new { name = PluginName, version = "1.0.0", description = "Skills Zensavex gives the agents of a workflow run." };
            File.WriteAllText(Path.Combine(claude, "plugin.json"), JsonSerializer.Serialize(manifest));

            foreach (var (name, text) in skills)
            {
                var folder = Path.Combine(staging, "skills", name);
                RunFiles.CreatePrivateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "SKILL.md"), text);
            }

            try
            {
                // If the destination appeared meanwhile, the move fails; that failure is swallowed
                // only when the folder now exists.
                Directory.Move(staging, destination);
            }
            catch (IOException) when (Directory.Exists(destination))
            {
                // Another run assembled the very same folder first; the two are one plugin now.
            }

            return destination;
        }
        finally
        {
            // After a successful move the staging path no longer exists, so this cleanup only
            // removes leftovers from a failed or lost race.
            if (Directory.Exists(staging))
            {
                try { Directory.Delete(staging, recursive: true); }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
            }
        }
    }

    private static string Hash(IReadOnlyList<(string Name, string Text)> skills)
    {
        var key = new StringBuilder();
        // Sorting by name makes the key independent of the order the skills were requested in; the
        // zero characters keep "ab"+"c" and "a"+"bc" apart.
        foreach (var (name, text) in skills.OrderBy(static s => s.Name, StringComparer.Ordinal))
            key.Append(name).Append('\0').Append(text).Append('\0');
        // Only the first 12 hex characters (48 bits) of the SHA-256 are kept as the folder name.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(key.ToString()))).Substring(0, 12);
    }

    private static IReadOnlyDictionary<string, string> LoadShipped()
    {
        var assembly = typeof(RunSkillBundle).Assembly;
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var resource in assembly.GetManifestResourceNames())
        {
            if (!resource.StartsWith(ResourcePrefix, StringComparison.Ordinal)
                || !resource.EndsWith("SKILL.md", StringComparison.Ordinal))
                continue;

            // The skill's name is the folder part of the resource name, between the prefix and the file name.
            var name = resource.Substring(ResourcePrefix.Length, resource.Length - "SKILL.md".Length - ResourcePrefix.Length)
                .Trim('/', '\\', '.');

            var stream = assembly.GetManifestResourceStream(resource);

            using (stream)
            {
                // The stream is disposed even when it is skipped here; a resource with no name
                // part is ignored.
                if (stream is null || name.Length == 0)
                    continue;

                string text;
                using var reader = new StreamReader(stream, Encoding.UTF8);
                text = reader.ReadToEnd();

                // Line endings are normalised so a skill's text, and with it the folder hash, does
                // not depend on how the resource was saved.
                result[name] = text.Replace("\r\n", "\n", StringComparison.Ordinal);
            }
        }

        return result;
    }

    // A name reaches a path only through this rule, no matter how it got where it is.

    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$", RegexOptions.CultureInvariant)]
    private static partial Regex SkillName();
}
