namespace Zensavex.App.Services.Skills;

/// <summary>
/// The skills folders of the Codex plugins that <c>config.toml</c> enables. Codex keeps an installed
/// plugin <c>name@marketplace</c> under <c>&lt;codex home&gt;/plugins/cache/&lt;marketplace&gt;/&lt;name&gt;/&lt;version&gt;/</c>;
/// the newest version folder that has a <c>skills</c> folder is the one listed.
/// </summary>
internal static class CodexPluginSkillRoots
{
    public static IEnumerable<(string Name, string? Version, string Root)> Enumerate(
        string codexHome, IReadOnlyDictionary<string, bool> enabled)
    {
        var cache = Path.Combine(codexHome, "plugins", "cache");
        foreach (var (name, on) in enabled)
        {
            if (!on)
            {
                continue;
            }

            var at = name.LastIndexOf('@');
            var plugin = at > 0 ? name[..at] : name;
            var marketplace = at > 0 ? name[(at + 1)..] : null;
            if (plugin.Contains("..", StringComparison.Ordinal) || marketplace?.Contains("..", StringComparison.Ordinal) == true
                || plugin.IndexOfAny(['/', '\\']) >= 0 || marketplace?.IndexOfAny(['/', '\\']) >= 0)
            {
                continue;
            }

            var pluginDir = marketplace is null ? Path.Combine(cache, plugin) : Path.Combine(cache, marketplace, plugin);
            var found = Find(pluginDir);
            if (found is { } hit)
            {
                yield return (name, hit.Version, hit.Root);
            }
        }
    }

    private static (string? Version, string Root)? Find(string pluginDir)
    {
        try
        {
            if (!Directory.Exists(pluginDir))
            {
                return null;
            }

            // A plugin laid out without versions keeps its skills right under its folder.
            var direct = Path.Combine(pluginDir, "skills");
            if (Directory.Exists(direct))
            {
                return (null, direct);
            }

            var newest = new DirectoryInfo(pluginDir).EnumerateDirectories()
                .Where(d => Directory.Exists(Path.Combine(d.FullName, "skills")))
                .OrderByDescending(d => d.LastWriteTimeUtc)
                .FirstOrDefault();
            return newest is null ? null : (newest.Name, Path.Combine(newest.FullName, "skills"));
        }
        catch (Exception)
        {
            return null;
        }
    }
}
